using System.Collections.Generic;
using System.Linq;

namespace BridaVan
{
    /// <summary>
    /// The baud rates a device's firmware may run at, lowest first, the same list the Windows Forms
    /// updater offers.
    /// </summary>
    public static class Connection
    {
        private static readonly int[] _fwBaudRates =
        {
            9600, 14400, 19200, 38400, 57600, 115200, 230400, 250000, 460800, 500000, 921600, 1000000,
            1090909, 1263158, 1428571, 2000000
        };

        /// <summary>
        /// A new list on every call, so a caller may change its copy.
        /// </summary>
        public static List<Baudrate> FwBaudRates
        {
            get { return _fwBaudRates.Select(x => new Baudrate { Speed = x }).ToList(); }
        }
    }
}
