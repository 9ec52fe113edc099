/*
 * Supplies the device-specific values for a resetter: candidate baud rates, an ASCII reset
 * sequence and a 50 ms reset duration, with no clear step configured.
 */
namespace ZenraTo.DeviceResetters
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    public sealed class IxtaVelResetter : DeviceResetter
    {
        public override List<int> BaudRates { get; protected set; }

        protected override byte[] ResetCommand { get; set; }

        protected override int ResetDurationMs { get; set; }
        // Predates the clear step: a null ClearCommand skips it.
        protected override byte[] ClearCommand { get; set; }
        protected override int ClearDelayMs { get; set; }

        public IxtaVelResetter()
        {
            BaudRates = new[] 
            { 
                38400, 115200, 19200, 57600, 230400, 460800, 500000, 921600, 1000000, 2000000
            }
            .ToList();

            // Two commands, "?" then "atz", each ended by a carriage return.
            ResetCommand = Encoding.ASCII.GetBytes("?\ratz\r");
            // ClearCommand and ClearDelayMs are never assigned, so they stay null and 0.
            ResetDurationMs = 50;
        }
    }
}
