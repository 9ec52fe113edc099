using System;
using System.IO;

namespace ZenraTo.Firmware
{
    /// <summary>
    /// Defines a basic bootloader-transferable firmware (<c>Stream</c>/<c>File</c>-based) image.
    /// This is type is meant to be extended to support different kinds of firmware, like
    /// regular (post-programming verification) and verification (during-programming verification)
    /// firmwares.
    /// </summary>
    public abstract class Firmware : IDisposable
    {
        /// <summary>
        /// Gets or sets the firmware stream's information.
        /// </summary>
        public FirmwareStream FirmwareStream { get; protected set; }
        /// <summary>
        /// Gets or sets a 0-based index of the next image to use.
        /// </summary>
        public int NextFirmwareIndex { get; set; }

        /// <summary>
        /// Instantiate an instance of the <c>Firmware</c> type.
        /// </summary>
        /// <param name="firmwareStream">Stream information.</param>
        public Firmware(FirmwareStream firmwareStream)
        {
            this.FirmwareStream = firmwareStream;
            // By default -1 means no next image, which ends the chain walk in FirmwareSet.
            this.NextFirmwareIndex = -1;
        }

        #region Copy Implementation

        /// <summary>
        /// Create a copy of the <c>Firmware</c> object, including the image loaded into memory.
        /// </summary>
        /// <returns><c>Firmware</c></returns>
        public Firmware LoadIntoMemory()
        {
            // MemberwiseClone copies subclass fields such as IgnoreErrors and ErrorFirmwareIndex;
            // only the stream is replaced with a loaded copy.
            Firmware newFirmware = (Firmware)this.MemberwiseClone();
            newFirmware.FirmwareStream = this.FirmwareStream.LoadIntoMemory();
            return newFirmware;
        }

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Release any resources used by the current instance immediately.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
        private bool _disposed = false;
        /// <summary>
        /// Dispose of managed and/or unmanaged objects (if not previously first disposed).
        /// </summary>
        /// <param name="disposing">Whether or not to dispose of managed objects (not finalizing).</param>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Disposing the firmware also disposes its stream, so firmware copies must
                    // each hold their own stream.
                    if (this.FirmwareStream != null)
                        this.FirmwareStream.Dispose();
                }
                _disposed = true;
            }
        }

        #endregion
    }

    /// <summary>
    /// Defines a <c>Stream</c>-based, post-program-verification firmware.
    /// </summary>
    public class NormalFirmware : Firmware
    {
        /// <summary>
        /// Gets or sets whether to ignore errors purposely during reprogramming.
        /// </summary>
        public bool IgnoreErrors { get; set; }

        /// <summary>
        /// Instantiate an instance of the <c>NormalFirmware</c> type.
        /// </summary>
        /// <param name="firmwareStream">Stream information.</param>
        public NormalFirmware(
            FirmwareStream firmwareStream)
            : base(firmwareStream)
        {
            this.IgnoreErrors = false;
        }
    }

    /// <summary>
    /// Defines a <c>Stream</c>-based, in-program-verification firmware.
    /// </summary>
    public class VerificationFirmware : Firmware
    {
        /// <summary>
        /// Gets or sets the firmware index to use if errors in the firmware are found.
        /// </summary>
        public int ErrorFirmwareIndex { get; set; }

        /// <summary>
        /// Instantiate an instance of the <c>VerificationFirmware</c> type.
        /// </summary>
        /// <param name="firmwareStream">Stream information.</param>
        public VerificationFirmware(
            FirmwareStream firmwareStream)
            : base(firmwareStream)
        {
            // By default -1 means no fallback image on error.
            this.ErrorFirmwareIndex = -1;
        }
    }
}
