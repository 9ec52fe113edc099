using System;

namespace ZenraTo.Firmware
{
    /// <summary>
    /// Container class for a set of firmware images and bootloader version rules.
    /// </summary>
    public class FirmwareSet : IDisposable
    {
        /// <summary>
        /// Gets or sets the bootloader version rules to use to determine which firmware image to use.
        /// </summary>
        public BootloaderVersionRule[] BootloaderVersionRuleset { get; set; }
        /// <summary>
        /// Gets or sets the list of firmwares.
        /// </summary>
        public Firmware[] FirmwareList { get; set; }

        /// <summary>
        /// Gets the suggested <c>Firmware</c> to use based on the specified version.
        /// </summary>
        /// <param name="bootloaderVersion">Version to use for comparison.</param>
        /// <returns>Initial suggested <c>Firmware</c> to use.</returns>
        public Firmware GetFirmware(Cyreza.EllaNor.Version16 bootloaderVersion)
        {
            // Rules are tried in array order and the first match wins, so more specific rules must
            // come before broader ones.
            if (BootloaderVersionRuleset == null ||
                BootloaderVersionRuleset.Length == 0)
                throw new InvalidOperationException("BootloaderVersionRuleset is empty.");

            foreach (BootloaderVersionRule rule in BootloaderVersionRuleset)
                if (rule.Matches(bootloaderVersion))
                    return FirmwareList[rule.FirmwareIndex];
            // No match
            return null;
        }
        /// <summary>
        /// Gets the <c>Firmware</c> at a specified index.
        /// </summary>
        /// <param name="index">Index of the <c>Firmware</c>.</param>
        /// <returns><c>Firmware</c></returns>
        public Firmware GetFirmware(int index)
        {
            if (FirmwareList == null ||
                FirmwareList.Length == 0)
                throw new InvalidOperationException("FirmwareList is empty.");
            return FirmwareList[index];
        }
        /// <summary>
        /// Get the number of remaining bytes in the firmware set using the specified start image.
        /// </summary>
        /// <param name="startFirmware">Firmware image that indicates where to start counting.</param>
        /// <returns><c>Int32</c></returns>
        public int GetMaxRemainingFirmwareLength(Firmware startFirmware)
        {
            // Sizes are added along the chain: normal images follow NextFirmwareIndex,
            // verification images follow ErrorFirmwareIndex, the worst-case path.
            Firmware current = startFirmware;
            int nextFirmware = -1;
            int totalLength = 0;
            while (true)
            {
                // A chain that loops back to an earlier index never reaches a negative index, so
                // this loop would not end.
                totalLength += (int)current.FirmwareStream.Length;
                if (current is NormalFirmware)
                    nextFirmware = current.NextFirmwareIndex;
                else if (current is VerificationFirmware)
                    nextFirmware = ((VerificationFirmware)current).ErrorFirmwareIndex;
                // A negative index, which is the default, ends the chain.
                if (nextFirmware < 0)
                    break;
                else
                    current = GetFirmware(nextFirmware);
            }
            return totalLength;
        }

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
                    // The set owns its images: disposing it disposes every firmware and its
                    // stream.
                    if (FirmwareList != null)
                        foreach (Firmware fw in FirmwareList)
                            fw.Dispose();
                }
                _disposed = true;
            }
        }
    }
}
