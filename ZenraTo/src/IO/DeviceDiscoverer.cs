using System;
using System.Configuration;
using System.Globalization;
using System.IO.Ports;
using System.Net.Sockets;
using NLog;
using ZenraTo;
using ZenraTo.DeviceResetters;
using ZenraTo.IO;

namespace Cyreza.FirmwareUpdate
{
    /// <summary>
    /// Finds the way to a device: opens its serial port or its TCP/IP connection and pairs the
    /// stream with the device's resetter.
    /// </summary>
    public class DeviceDiscoverer
    {
        /// <summary>Keys in the running program's config file (appSettings) for TCP/IP devices.</summary>
        public const string TcpAddressSetting = "DeviceTcpAddress";
        public const string TcpPortSetting = "DeviceTcpPort";

        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>Gets the serial port opened by the last <c>GetDevice</c> call.</summary>
        public SerialPort SerialPort { get; private set; }

        /// <summary>Gets the stream over <see cref="SerialPort"/> that the device returned by the last
        /// <c>GetDevice</c> call uses.</summary>
        public VariableSpeedStream VariableStream { get; private set; }

        /// <summary>
        /// Opens a serial port with RTS set on open and returns the device on it.
        /// </summary>
        public Device GetDevice(string portName, int baudRate, ushort deviceID)
        {
            return GetDevice(portName, baudRate, deviceID, CommRtsControl.SetOnOpen);
        }

        /// <summary>
        /// Opens a serial port at the given speed with the given RTS/handshake mode and returns the
        /// device on it. The port's IOException and UnauthorizedAccessException reach the caller.
        /// </summary>
        public Device GetDevice(string portName, int baudRate, ushort deviceID, CommRtsControl rtsControl)
        {
            SerialPort port = new SerialPort(portName, baudRate);

            // The flow-control modes, and DTR as the WPF updater's own port setup treats it, use
            // the RTS/CTS handshake.
            if (rtsControl == CommRtsControl.FlowControl || rtsControl == CommRtsControl.FlowControlRtsCts ||
                rtsControl == CommRtsControl.DTR)
                port.Handshake = Handshake.RequestToSend;
            else
                port.Handshake = Handshake.None;

            if (rtsControl == CommRtsControl.SetOnOpen || rtsControl == CommRtsControl.RTS)
            {
                port.RtsEnable = true;
            }
            else if (rtsControl == CommRtsControl.RTS_InverseDTR)
            {
                port.RtsEnable = false;
                port.DtrEnable = true;
            }

            // None, Disable and Toggle leave RTS low while the port is idle. SerialPort has no RTS
            // toggle mode (RTS raised only while sending), so Toggle cannot raise it around writes.

            port.ReadTimeout = 1000;
            port.WriteTimeout = 2000;

            logger.Debug("Opening {0} at {1} baud ({2})", portName, baudRate, rtsControl);
            try
            {
                port.Open();
            }
            catch
            {
                port.Dispose();
                throw;
            }

            SerialPort = port;
            VariableStream = new VariableSpeedStream(port.BaseStream, port.BaudRate);

            return new Device(VariableStream, DeviceResetter.GetDeviceResetter(deviceID, baudRate));
        }

        /// <summary>
        /// Connects to a TCP/IP device at the address and port set in the running program's config
        /// file and returns the device on that connection.
        /// </summary>
        public Device GetTcpDevice(ushort deviceID)
        {
            string address = ConfigurationManager.AppSettings[TcpAddressSetting];
            int port;

            if (string.IsNullOrEmpty(address) ||
                !int.TryParse(ConfigurationManager.AppSettings[TcpPortSetting], NumberStyles.None, CultureInfo.InvariantCulture, out port))
            {
                throw new OperationErrorException(string.Format(
                    "The TCP/IP address of the device is not set ({0} and {1} in the config file).",
                    TcpAddressSetting, TcpPortSetting));
            }

            logger.Debug("Connecting to {0}:{1}", address, port);
            TcpClient client = new TcpClient();
            try
            {
                client.Connect(address, port);
            }
            catch (SocketException ex)
            {
                client.Close();
                throw new OperationErrorException(string.Format(
                    "Unable to connect to the device at {0}:{1}: {2}", address, port, ex.Message), ex);
            }

            return new Device(client.GetStream(), DeviceResetter.GetDeviceResetter(deviceID));
        }

        /// <summary>
        /// Gets how a device is reached: TCP/IP for the WiFi devices, a serial port for the rest.
        /// </summary>
        public static DeviceCommunicationMethod GetCommunicationMethod(ushort deviceID)
        {
            switch (deviceID)
            {
                case DeviceID.microOBD_200:
                case DeviceID.IxtaVel_SX:
                case DeviceID.IxtaVel_MX_WiFi:
                    return DeviceCommunicationMethod.Tcp;
                default:
                    return DeviceCommunicationMethod.Serial;
            }
        }
    }
}
