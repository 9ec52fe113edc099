using System;
using ZenraTo;
using ZenraTo.IO;
using Cyreza.FirmwareUpdate;
using Cyreza.EllaNor;
using System.Threading.Tasks;
using NLog;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.IO.Ports;
using System.IO;
using System.Windows;
using System.Windows.Interop;

namespace BridaVan
{
    /// <summary>
    /// Handle connections to devices
    /// </summary>
    internal class CyrezaDeviceSession : IDisposable
    {
        public bool DeviceConnected = false;
        public bool DeviceIsActive { get { return Bootloader.IsActive; } }
        public DeviceInfo DeviceInfo;
        public ZenraTo.ZenraTo Bootloader;
        private bool disposed = false;
        public Device Device;
        public string ComPort;
        public ushort Id;
        public int Baudrate;
        private SerialPort _serialPort;
        private VariableSpeedStream _variableStream;
        private NLog.Logger _logger;

        public CyrezaDeviceSession(NLog.Logger logger)
        {
            _logger = logger;
            Bootloader = new ZenraTo.ZenraTo();
        }

        /// <summary>
        /// Use DeviceDiscoverer to connect to device.
        /// Device has: Stream, Resetter
        /// </summary>
        /// <param name="cyrezaDevice"></param>
        /// <returns></returns>
        public async Task ConnectToDeviceAsync(CyrezaDevice cyrezaDevice, CommRtsControl commRtsControl = CommRtsControl.Toggle)
        {

            DeviceDiscoverer dd = new DeviceDiscoverer();

            // get Device with available baudrate
            Device = await Task.Run(() =>
            {
                return dd.GetDevice(cyrezaDevice.ComPort, cyrezaDevice.PreferredBaudrate, cyrezaDevice.DeviceID, commRtsControl);
            });
            // A device opened after an earlier dispose must be closed by the next Dispose.
            disposed = false;

            await Task.Run(() =>
            {
                Bootloader.Connect(Device.Stream, Device.Resetter);
            });

            // These fields are set only after Connect succeeds, so a throw leaves DeviceConnected
            // false. Baudrate records the preferred rate passed in.
            DeviceConnected = true;
            ComPort = cyrezaDevice.ComPort;
            Id = cyrezaDevice.DeviceID;
            Baudrate = cyrezaDevice.PreferredBaudrate;

            // get device info
            DeviceInfo = Bootloader.GetDeviceInfo();

            // get commports
            _serialPort = dd.SerialPort;
            // ChangeBaudrate depends on these two being captured. Until they are, it does nothing.
            _variableStream = dd.VariableStream;
        }

        /// <summary>
        /// Verify valid device info for connected device
        /// </summary>
        /// <returns>bool</returns>
        public bool ValidateDeviceInfo()
        {
            // Only the bootloader version is required. The other fields are logged when valid and
            // never cause a false result. DeviceInfo must have been set by ConnectToDeviceAsync.
            if (DeviceInfo.BootloaderVersion.IsValid)
            {
                _logger.Info("Bootloader Version: {0}", DeviceInfo.BootloaderVersion.Value);
            }
            else
            {
                _logger.Info("Device info update error.");
                return false;
            }

            // The name is preferred, and the numeric ID is logged only when no valid name exists.
            if (DeviceInfo.DeviceName.IsValid)
            {
                _logger.Info("Device: {0}", DeviceInfo.DeviceName.Value);
            }
            else if (DeviceInfo.ID.IsValid)
            {
                _logger.Info("Device ID: {0:X4}", DeviceInfo.ID.Value);
            }

            if (DeviceInfo.AssemblyRev.IsValid)
            {
                _logger.Info("HW Revision: {0}", DeviceInfo.AssemblyRev.Value);
            }

            if (DeviceInfo.SerialNumber.IsValid)
            {
                _logger.Info("Serial Number: {0}", DeviceInfo.SerialNumber.Value);
            }

            if (DeviceInfo.ValidFirmwarePresent.IsValid)
            {
                _logger.Info("Valid firmware {0}present.", DeviceInfo.ValidFirmwarePresent.Value ? "" : "not ");
            }
            return true;
        }

        /// <summary>
        /// Connect to device on specific port and baudrate
        /// </summary>
        /// <param name="comPortName"></param>
        /// <param name="baudrate"></param>
        /// <returns></returns>
        public async Task ManuallyConnectToDeviceAsync(string comPortName, int baudrate, CommRtsControl commRtsControl = CommRtsControl.Toggle)
        {
            List<Baudrate> baudrates = Connection.FwBaudRates;

            // Do specified baudrate if there is one
            if (baudrate != 0)
            {
                // A baudrate of 0 means every rate in Connection.FwBaudRates is tried in turn. Any
                // other value tries only that one speed.
                baudrates = new List<Baudrate>() { new Baudrate() { Speed = baudrate } };
            }

            foreach (Baudrate baud in baudrates)
            {
                ushort? deviceID = null;
                if (baudrates.Count > 1)
                {
                    _logger.Info(String.Format("Trying to connect over baudrate: {0}", baud));
                }

                try
                {
                    deviceID = await GetDeviceFamilyID(comPortName, baud.Speed, commRtsControl);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException)
                {
                    // A port held elsewhere ends the whole search, because other speeds would fail
                    // the same way.
                    string msg = "Unable to open " + comPortName + ". " + comPortName + " may be in use.";
                    _logger.Info(msg);
                    return;
                }

                if (!deviceID.HasValue)
                {
                    deviceID = 0;
                }

                CyrezaDevice device = new CyrezaDevice(comPortName, baud.Speed) { DeviceID = deviceID.Value };

                try
                {
                    await ConnectToDeviceAsync(device, commRtsControl);
                    return;
                }
                catch (OperationErrorException e)
                {
                    // Every failure closes the device before the next rate is tried.
                    DisposeDevice();
                    _logger.Error(e, "Error connecting to device. " + e.Message);
                }
                catch (StreamException e)
                {
                    DisposeDevice();
                    _logger.Error(e, "Stream Error");
                }
                catch (Exception e)
                {
                    DisposeDevice();
                    _logger.Error(e, "Exception: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Get device family ID
        /// </summary>
        /// <param name="comPortName"></param>
        /// <param name="baudrate"></param>
        /// <returns></returns>
        public async Task<ushort?> GetDeviceFamilyID(string comPortName, int baudrate, CommRtsControl commRtsControl = CommRtsControl.Toggle)
        {
            ushort? id;

            DeviceDiscoverer dd = new DeviceDiscoverer();
            await Task.Run(() =>
            {
                // Only dd.SerialPort is used afterwards; the returned Device is discarded. Passing
                // 0 as the ID lets the port be opened before the family is known.
                return dd.GetDevice(comPortName, baudrate, 0, commRtsControl);
            });
            SerialPort newPort = dd.SerialPort;

            // ReadLine reads up to the "\r\r>" prompt, so one call returns the whole reply.
            newPort.NewLine = "\r\r>";
            id = null;
            try
            {
                await Task.Run(() =>
                {
                    // test without ID
                    newPort.Write("?\r");
                    Task.Delay(1000).Wait();

                    try
                    {
                        // A reply that starts with the echoed "?" triggers the ID query. A timeout
                        // leaves id null, and the caller then treats it as 0.
                        if (newPort.ReadLine().StartsWith("?"))
                        {
                            // GetResult blocks this worker thread until GetID finishes, so the port
                            // is not closed under it, and rethrows its TimeoutException unwrapped.
                            id = GetID(newPort).GetAwaiter().GetResult();
                        }
                    }
                    catch (TimeoutException)
                    {
                        if (newPort.IsOpen)
                        {
                            newPort.Close();
                        }
                    }
                });
            }
            finally
            {
                newPort.Close();
            }
            return id;
        }

        /// <summary>
        /// Attempt to get device ID
        /// </summary>
        /// <param name="serialPort"></param>
        /// <returns></returns>
        private async Task<ushort?> GetID(SerialPort serialPort)
        {
            ushort? id = null;

            await Task.Run(() =>
            {
                // send STDI command
                serialPort.Write("STDIX\r\n");

                // set NewLine to ">" to read complete response
                serialPort.NewLine = "\r\r>";
                string reply = serialPort.ReadLine();
                if (reply.Contains("CMD NOT FOUND"))
                {
                    // Fallback for devices that reject STDIX. The SI reply is parsed the same way.
                    serialPort.Write("SI\r\n");
                    reply = serialPort.ReadLine();
                }

                foreach (string line in reply.Split('\r'))
                {
                    string[] fields = line.Split(':');
                    if (fields[0] == "Device")
                    {
                        // The text after the colon is cut at its first 'r' and trimmed. For
                        // example, " ABC rev 2" becomes "ABC". A later matching "Device" line
                        // overwrites an earlier one, and a name that matches nothing leaves id
                        // null.
                        string deviceName = fields[1].Split('r')[0].Trim();
                        if (deviceName.Contains("IxtaVel"))
                        {
                            // ValidateDeviceInfo logs these IDs with X4, so 0x1100 appears as "1100".
                            id = 0x1100;
                        }
                        else if (deviceName.Contains("STS"))
                        {
                            id = 0x1200;

                        }
                        else if (deviceName.Contains("CYREZA"))
                        {
                            id = 0x2000;
                        }
                    }
                }
            });
            return id;
        }

        /// <summary>
        /// Synchronous ConnectToDevice
        /// </summary>
        public void ConnectToDevice()
        {
            try
            {
                Bootloader.Connect(Device.Stream, Device.Resetter);

                _logger.Info("Connection successfull.");
            }
            catch (OperationErrorException e)
            {
                _logger.Error(e, "Connection error: " + e.Message);

                AskForManualReset();
                // The user is prompted before the exception is passed on to the caller.
                throw;
            }
            catch (NullReferenceException)
            {
                // this isn't best logic for this, but least thought-intensive
                _logger.Info("Port already in use.");
                throw;
            }
        }

        /// <summary>
        /// Close the connection and dispose of the device object
        /// </summary>
        public void DisposeDevice()
        {
            // for restarting application
            if (Device != null)
            {
                try
                {
                    Device.Stream.Close();
                    Device = null;
                    DeviceConnected = false;
                    // Device is cleared before Dispose() runs, so the DisposeDevice call that
                    // Dispose() makes back into this method sees null and returns. Clearing it
                    // afterwards would make the two methods call each other endlessly.
                    Dispose();
                }
                catch (Exception e)
                {
                    _logger.Trace(e, e.Message);
                }
            }
        }

        /// <summary>
        /// Disconnect bootloader
        /// </summary>
        /// <returns></returns>
        public async Task DisconnectDevice()
        {
            if (!Bootloader.IsConnected)
            {
                DisposeDevice();
                return;
            }

            // A busy bootloader leaves the session open, and nothing is disposed.
            if (!Bootloader.IsIdle)
            {
                _logger.Error("Device is busy.");
                return;
            }

            await Task.Run(() =>
            {
                Bootloader.Disconnect();
            });

            DisposeDevice();
        }

        /// <summary>
        /// Match firmware baudrate after bootloader completes
        /// </summary>
        /// <param name="baudrate"></param>
        public async Task ChangeBaudrate(int baudrate)
        {
            if (_serialPort != null && _serialPort.IsOpen)
            {
                // The port speed is changed first. The stream's BaseStream and BaudRate are then
                // taken from the port so that both agree. The call returns only after a 300 ms
                // pause.
                _serialPort.BaudRate = baudrate;
                _variableStream.BaseStream = _serialPort.BaseStream;
                _variableStream.BaudRate = _serialPort.BaudRate;

                await Task.Delay(300);
            }
        }

        /// <summary>
        /// Alert that program can't complete connection on its own
        /// </summary>
        public void AskForManualReset()
        {
            _logger.Warn("Firmware upload incomplete. User action required: power-cycle the device and retry firmware upload.");
            _logger.Error("Connection Error");

            string title = "User Action Required";
            string text = "User action is required to complete the firmware update:"
                + Environment.NewLine
                + Environment.NewLine + "1. Unplug all cables from the device"
                + Environment.NewLine + "2. Wait at least 10 seconds"
                + Environment.NewLine + "3. Plug the device back in"
                + Environment.NewLine + "4. Click the ‘Upload Firmware’ button";

            try
            {
                // The prompt reaches the user only through the log.
                _logger.Info(title);
                _logger.Info(text);
            }
            catch (DllNotFoundException) { }
        }

        public void Dispose()
        {
            // The first call reaches DisposeDevice while disposed is still false, and that call
            // re-enters here. Device is already null by then, so the nested pass does nothing.
            // Later calls skip straight to setting the flag, until ConnectToDeviceAsync opens a
            // new device and clears it.
            if (!disposed)
            {
                DisposeDevice();
            }
            disposed = true;
        }
    }
}
