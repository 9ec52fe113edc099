/*
 * Sets up the reset for one device type: it is tried only at 38400 baud, the reset command is a
 * single carriage return, and the reset duration is 150 ms.
 */
using System.Collections.Generic;
using System.Text;

namespace ZenraTo.DeviceResetters {
    public sealed class Stsp200Resetter : DeviceResetter {
        public override List<int> BaudRates { get; protected set; }
        override protected byte[] ResetCommand { get; set; }
        override protected int ResetDurationMs { get; set; }
        // Predates the clear step: a null ClearCommand skips it.
        override protected byte[] ClearCommand { get; set; }
        /// <summary>
        /// Never set by the constructor, so it keeps its default of 0.
        /// </summary>
        override protected int ClearDelayMs { get; set; }

        public Stsp200Resetter() {
            this.BaudRates = new List<int> { 38400, };
            this.ResetCommand = Encoding.ASCII.GetBytes("\r");
            this.ResetDurationMs = 150;
        }
    }
}
