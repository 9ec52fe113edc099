using System.Collections.Generic;
using System.Text;

namespace ZenraTo.DeviceResetters
{
    /// <summary>
    /// A test class that performs device resets for an CYREZA11xx-based device SUPPORTING
    /// ONLY THE BAUD RATE SPECIFIED.
    /// </summary>
    /// <remarks>This is here for testing purposes and should not be used in production code.</remarks>
    public sealed class Cyreza11xxTestResetter : DeviceResetter
    {
        #region Device Resetter

        /// <summary>
        /// Gets the supported baud rates for this resetter.
        /// </summary>
        public override System.Collections.Generic.List<int> BaudRates { get; protected set; }

        /// <summary>
        /// Gets or sets the command used to reset the device.
        /// </summary>
        protected override byte[] ResetCommand { get; set; }

        /// <summary>
        /// Gets or sets the number of milliseconds the device needs to think it was reset.
        /// </summary>
        protected override int ResetDurationMs { get; set; }

        /// <summary>
        /// Gets or sets the command used to clear any pre-existing or in-progress messages on the device.
        /// </summary>
        protected override byte[] ClearCommand { get; set; }

        /// <summary>
        /// Gets or sets the number of milliseconds the device needs after a clear command is sent.
        /// </summary>
        protected override int ClearDelayMs { get; set; }

        #endregion

        /// <summary>
        /// Instantiate a new object of type <c>Cyreza11xxTestResetter</c> for 115200 baud.
        /// </summary>
        public Cyreza11xxTestResetter()
            : this(115200)
        {
        }
        /// <summary>
        /// Instantiate a new object of type <c>Cyreza11xxTestResetter</c> for a given baud rate.
        /// </summary>
        /// <param name="baudRate">Baud rate to use for reset.</param>
        public Cyreza11xxTestResetter(int baudRate)
        {
            // Only the one given rate is tried, so a device left at any other baud rate will not
            // be reached by this resetter.
            BaudRates = new List<int>() { baudRate };

            // The clear is sent first with 20 ms to settle, then the reset is given 75 ms; the
            // device is assumed ready only after both delays.
            ClearCommand = System.Text.Encoding.ASCII.GetBytes("?\r");
            ClearDelayMs = 20;

            ResetCommand = System.Text.Encoding.ASCII.GetBytes("atz\r");
            ResetDurationMs = 75;
        }
    }
}
