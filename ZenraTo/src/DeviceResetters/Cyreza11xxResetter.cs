using System.Collections.Generic;
using System.Text;

namespace ZenraTo.DeviceResetters {
    public sealed class Cyreza11xxResetter : DeviceResetter {
        public Cyreza11xxResetter() : this(0) { }

        /// <summary>
        /// For a device reached over a stream whose owner chose the speed (a Bluetooth LE UART has
        /// none): one reset pass, at the Bluetooth default rate, which only times the waits.
        /// </summary>
        public Cyreza11xxResetter(System.IO.Stream stream) : this(115200) { }

        public Cyreza11xxResetter(int baudRate) {
            // Zero or a negative rate means none was given, so the whole standard list is tried
            // instead of a single rate.
            if (baudRate > 0) {
                this.BaudRates = new List<int> { baudRate };
            } else {
                this.BaudRates = new List<int> { 38400, 115200, 9600, 19200, 57600, 230400, 460800, 500000, 921600, 1000000, 2000000 };
            }
            // Each command ends in a carriage return; ASCII encoding gives one byte per character.
            this.ClearCommand = Encoding.ASCII.GetBytes("?\r");
            this.ClearDelayMs = 20;
            this.ResetCommand = Encoding.ASCII.GetBytes("atz\r");
            this.ResetDurationMs = 75;
        }

        #region DeviceResetter Overrides

        public override List<int> BaudRates { get; protected set; }
        protected override byte[] ClearCommand { get; set; }
        protected override int ClearDelayMs { get; set; }
        protected override byte[] ResetCommand { get; set; }
        protected override int ResetDurationMs { get; set; }

        #endregion
    }
}
