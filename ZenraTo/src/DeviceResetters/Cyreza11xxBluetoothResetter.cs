using System.Collections.Generic;
using System.Text;
using NLog;

namespace ZenraTo.DeviceResetters
{
	/// <summary>
	/// Resets an CYREZA11xx via bluetooth.
	/// </summary>
	public sealed class Cyreza11xxBluetoothResetter : DeviceResetter
    {
        /// <summary>
        /// Gets the baud rates the device uses.
        /// </summary>
        public override List<int> BaudRates { get; protected set; }

        /// <summary>
        /// Gets or sets the command to send to clear any user-entered text in the running firmware.
        /// </summary>
        protected override byte[] ClearCommand { get; set; }

        /// <summary>
        /// Gets or sets how long to wait (in mS) aftering sending the clear command.
        /// </summary>
        protected override int ClearDelayMs { get; set; }

        /// <summary>
        /// Gets or sets the command to send to reset the device. 
        /// </summary>
        protected override byte[] ResetCommand { get; set; }

        /// <summary>
        /// Gets or sets how long to wait (in mS) to ensure the device has finished resetting.
        /// </summary>
        protected override int ResetDurationMs { get; set; }

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        public Cyreza11xxBluetoothResetter()
            : this(0) { }

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="baudRate">The non-default baud rate to use.</param>
        public Cyreza11xxBluetoothResetter(int baudRate)
        {
            // Zero or a negative value selects the default speed.
            if (baudRate > 0)
            {
                // Only one speed is listed, so a failed reset at it leaves Connect nothing else to
                // try; the list must not be empty.
                BaudRates = new List<int> { baudRate };
            }
            else
            {
                // default baud rate
                BaudRates = new List<int> { 115200 };
            }

            // Sent before the reset command to discard any partly typed text, followed by the 50
            // ms wait.
            ClearCommand = Encoding.ASCII.GetBytes("?\r");
            ClearDelayMs = 50;

            // The reset command as ASCII text ending in a carriage return.
            ResetCommand = Encoding.ASCII.GetBytes("atz\r");
            ResetDurationMs = 100;
		}
	}
}
