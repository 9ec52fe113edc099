using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using NLog;

namespace Cyreza.FirmwareUpdater.Do
{
    /// <summary>
    /// Lists the serial ports of the computer.
    /// </summary>
    internal static class ComPorts
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gets the names of the serial ports the system reports, each once.
        /// </summary>
        public static List<string> GetList()
        {
            return SerialPort.GetPortNames().Distinct().ToList();
        }

        /// <summary>
        /// Gets the names of the serial ports that can be opened now. A port that is missing or
        /// in use is left out. Opening every port takes a while, so this runs off the UI thread.
        /// </summary>
        public static List<string> GetValidatedList()
        {
            List<string> result = new List<string>();

            foreach (string name in GetList())
            {
                try
                {
                    using (SerialPort port = new SerialPort(name))
                    {
                        port.Open();
                        port.Close();
                    }
                    result.Add(name);
                }
                catch (Exception ex)
                {
                    logger.Debug(ex, "{0} left out: {1}", name, ex.Message);
                }
            }

            return result;
        }
    }
}
