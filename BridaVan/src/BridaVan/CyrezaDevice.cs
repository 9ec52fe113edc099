/*
 * Opens a firmware-update session with a device, using either a stream the caller supplies or a
 * serial port found by discovery, and hands that stream and a resetter to the ZenraTo bootloader
 * after tuning it from application settings. When the port's device family or speed is unknown,
 * ManuallyConnectToDeviceAsync probes the port with a text query to learn an ID, then tries each
 * candidate baud rate until ConnectToDeviceAsync succeeds. Device, _stream and _serialPort are
 * shared state: connecting fills them, and DisposeDevice closes the stream and clears them so a
 * later connect starts fresh.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using ZenraTo;
using ZenraTo.DeviceResetters;
using ZenraTo.IO;
using Cyreza.FirmwareUpdate;
using Cyreza.EllaNor;
using BridaVan.Converters;
using BridaVan.Properties;

namespace BridaVan;

public class CyrezaDevice : IDisposable
{
    private Logger _logger = LogManager.GetCurrentClassLogger();
    private static int[] _timeout5SIds = { 2255, 2256, 2310 }; // list of product IDs that require 5 second interbyte timeout
    /// <summary>
    /// Set by Dispose and cleared by each connect, so Dispose closes the device at most once per
    /// connection.
    /// </summary>
    private bool _disposed;

    public Device Device { get; set; }
    public string DeviceName { get; set; }
    public ushort DeviceID { get; set; }
    public string SerialNumber { get; set; }
    public int PreferredBaudrate { get; set; }
    public string ComPort { get; set; }
    public DeviceImage DeviceImage { get; set; }
    public bool DeviceConnected { get; set; }
    public DeviceInfo DeviceInfo { get; set; }
    public ZenraTo.ZenraTo Bootloader { get; set; }
    /// <summary>
    /// Holds either the stream given to the first constructor or, after serial discovery, the
    /// discoverer's stream; ChangeBaudrate retargets it when it is a VariableSpeedStream.
    /// </summary>
    private System.IO.Stream _stream { get; set; }
    /// <summary>
    /// Read from the discoverer at the end of ConnectToDeviceAsync; on the stream path that
    /// discoverer never opened a port.
    /// </summary>
    private SerialPort _serialPort { get; set; }

    public CyrezaDevice(System.IO.Stream stream, bool isBle = false)
    {
        _stream = stream;
        Bootloader = new ZenraTo.ZenraTo();
    }
    /// <summary>
    /// Nothing is opened here; ConnectToDeviceAsync also reads DeviceID, which must be set
    /// beforehand, as ManuallyConnectToDeviceAsync does.
    /// </summary>
    public CyrezaDevice(string comPort, int baudRate)
    {
        ComPort = comPort;
        PreferredBaudrate = baudRate;
        Bootloader = new ZenraTo.ZenraTo();
    }

    public async Task ConnectToDeviceAsync(CommRtsControl commRtsControl = CommRtsControl.RTS)
    {
        var deviceDiscoverer = new DeviceDiscoverer();
        // With a supplied stream no discovery runs: the stream is paired with a
        // Cyreza11xxResetter, and a BLE UART stream is connected before the bootloader uses it.
        if (_stream != null)
        {
            Device = new Device(_stream, new Cyreza11xxResetter(_stream));
            if (_stream is BleUartStream bleUart)
            {
                await bleUart.Connect();
            }
        }
        else
        {
            // Discovery opens ComPort at PreferredBaudrate for DeviceID, and its stream becomes
            // the one the bootloader talks over.
            Device = await Task.Run(() => deviceDiscoverer.GetDevice(this.ComPort, PreferredBaudrate, this.DeviceID, commRtsControl));
            _stream = deviceDiscoverer.VariableStream;
        }
        // A device opened after an earlier dispose must be closed by the next Dispose.
        _disposed = false;

        // All limits are assigned before Connect so the handshake runs with them; the connect
        // handshake reuses MaxTxRetries as its transmit retry count.
        Bootloader.MinTxTimeout = Settings.Default.MinTxTimeout;
        Bootloader.MinRxTimeout = Settings.Default.MinRxTimeout;
        Bootloader.ConnectTimeout = Settings.Default.MinRxTimeoutOnConnect;
        Bootloader.MaxTxRetries = Settings.Default.MaxTxRetries;
        Bootloader.MaxRxRetries = Settings.Default.MaxRxRetries;
        Bootloader.ConnectResetRetries = Settings.Default.ConnectRetries;
        Bootloader.ConnectTxRetries = Settings.Default.MaxTxRetries;
        // Listed IDs get at least 5000 ms: with a setting of 2000 and ID 2256 the timeout becomes
        // 5000, while a setting of 8000 fails the check and is used as is.
        if (_timeout5SIds.Contains(this.DeviceID) && Settings.Default.InterbyteTimeout < 5000)
        {
            _logger.Debug("Setting interbyte timeout to 5 seconds");
            Bootloader.InterbyteTimeout = 5000;
        }
        else
        {
            Bootloader.InterbyteTimeout = Settings.Default.InterbyteTimeout;
        }
        // If Connect throws, DeviceConnected and DeviceInfo are left unchanged and the exception
        // reaches the caller.
        await Task.Run(() => {
            Bootloader.Connect(Device.Stream, Device.Resetter);
        });
        this.DeviceConnected = true;
        // ValidateDeviceInfo relies on DeviceInfo being filled here.
        this.DeviceInfo = this.Bootloader.GetDeviceInfo();
        this.DeviceName = this.DeviceInfo.DeviceName.Value;
        this._serialPort = deviceDiscoverer.SerialPort;
    }
    private void SerialPortConnect(SerialPort serialPort, CommRtsControl commRtsControl)
    {
        if (commRtsControl == CommRtsControl.DTR) serialPort.Handshake = Handshake.RequestToSend;
        else serialPort.Handshake = Handshake.None;
        if (commRtsControl == CommRtsControl.RTS)
        {
            serialPort.RtsEnable = true;
        }
        else if (commRtsControl == CommRtsControl.RTS_InverseDTR)
        {
            serialPort.RtsEnable = false;
            serialPort.DtrEnable = true;
        }

        serialPort.ReadTimeout = 1000;
        serialPort.WriteTimeout = 2000;
        serialPort.Open();
    }
    /// <summary>
    /// A baudrate of 0 means every speed in Connection.FwBaudRates is tried in order; any other
    /// value is the only speed tried. It returns after the first successful connect and also
    /// returns quietly when every speed fails, so callers must check DeviceConnected.
    /// </summary>
    public async Task ManuallyConnectToDeviceAsync(string comPortName, int baudrate, CommRtsControl commRtsControl = CommRtsControl.RTS)
    {
        _logger.Debug($"Manually connecting to {comPortName} at {baudrate}");
        List<Baudrate> baudrates = Connection.FwBaudRates;
        if (baudrate != 0) baudrates = new List<Baudrate> { new Baudrate { Speed = baudrate } };

        foreach (Baudrate baud in baudrates)
        {
            ushort? deviceID = null;
            if (baudrates.Count > 1)
            {
                _logger.Info($"Trying to connect over baudrate: {baud}");
            }

            try
            {
                // An IOException from the probe is ignored and the speed is still tried with ID 0;
                // an access error means the port is held elsewhere and ends the whole attempt, not
                // just this speed.
                deviceID = await GetDeviceFamilyID(comPortName, baud.Speed, commRtsControl);
            }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException)
            {
                string error = "Unable to open " + comPortName + ". " + comPortName + " may be in use.";
                _logger.Info(error);
                return;
            }
            if (!deviceID.HasValue)
            {
                deviceID = 0x0000;
            }
            this.ComPort = comPortName;
            this.PreferredBaudrate = baud.Speed;
            this.DeviceID = deviceID.Value;
            try
            {
                await ConnectToDeviceAsync(commRtsControl);
                return;
            }
            catch (System.Exception e) when (e is TimeoutException || e is OperationErrorException || e is StreamException)
            {
                // A failed attempt closes the stream and clears Device, so the next speed starts
                // from a freshly opened port.
                DisposeDevice();
                _logger.Error(e, "Exception " + e.Message);
            }
            catch (System.Exception e)
            {
                DisposeDevice();
                _logger.Error(e, "Exception " + e.Message);
            }
        }
    }
    /// <summary>
    /// Returns false only when the bootloader version is invalid; every other field is merely
    /// logged when valid, and the device name is preferred over the numeric ID.
    /// </summary>
    public bool ValidateDeviceInfo()
    {
        if (DeviceInfo.BootloaderVersion.IsValid)
        {
            _logger.Info("Bootloader Version: {0}", DeviceInfo.BootloaderVersion.Value);
        }
        else
        {
            _logger.Info("Device info update error.");
            return false;
        }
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
    /// Opens the port with ID 0 and sends "?"; only if the reply starts with "?" is identification
    /// requested through GetID. Null comes back when nothing answers in time or the reply holds no
    /// usable ID, and the finally block closes the port in every case.
    /// </summary>
    public async Task<ushort?> GetDeviceFamilyID(string comPortName, int baudrate, CommRtsControl commRtsControl = CommRtsControl.RTS)
    {
        ushort? id;
        var deviceDiscoverer = new DeviceDiscoverer();
        await Task.Run(() => deviceDiscoverer.GetDevice(comPortName, baudrate, 0x0000, commRtsControl));

        var newPort = deviceDiscoverer.SerialPort;
        // ReadLine then reads up to the \r\r> prompt instead of a single newline, so each reply is
        // taken whole.
        newPort.NewLine = "\r\r>";
        id = null;

        // Check for device with ?
        try
        {
            await Task.Run(() =>
            {
                newPort.Write("?\r");
                Task.Delay(1000).Wait();
                try
                {
                    if (newPort.ReadLine().StartsWith("?"))
                    {
                        id = GetID(newPort).GetAwaiter().GetResult();
                    }
                }
                // A serial number without a hex ID in its first four characters leaves id null, as a timeout does.
                catch (System.Exception e) when (e is System.TimeoutException || e is FormatException || e is ArgumentOutOfRangeException)
                {
                    if (newPort.IsOpen)
                        newPort.Close();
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
    /// Sends STDIX and falls back to SI when the answer contains CMD NOT FOUND, then keeps only
    /// lines starting with "Serial #" or "Device". A serial number wins over the device name: for
    /// "Serial #: 1100ABCD" the text after the colon is 1100ABCD, whose first four characters give
    /// 0x1100.
    /// </summary>
    private async Task<ushort?> GetID(SerialPort serialPort)
    {
        ushort? id = null;
        await Task.Run(() =>
        {
            serialPort.Write("STDIX\r\n");
            serialPort.NewLine = "\r\r>";
            var reply = serialPort.ReadLine();
            if (reply.Contains("CMD NOT FOUND"))
            {
                serialPort.Write("SI\r\n");
                reply = serialPort.ReadLine();
            }

            var lines = reply.Split('\r').Where(line => line.StartsWith("Serial #") || line.StartsWith("Device")).ToArray();

            string serialText = lines.FirstOrDefault(line => line.StartsWith("Serial #"))?.Split(':')[1].Trim();
            string deviceNameText = lines.FirstOrDefault(line => line.StartsWith("Device"))?.Split(':')[1].Trim();

            if (serialText != null)
            {
                id = ExtractIdFromSerialNumber(serialText);
            }
            else
            {
                id = ExtractIdFromDeviceName(deviceNameText);
            }
        });
        return id;
    }

    /// <summary>
    /// Fewer than four characters throw ArgumentOutOfRangeException and non-hex ones throw
    /// FormatException; GetDeviceFamilyID catches both.
    /// </summary>
    private ushort ExtractIdFromSerialNumber(string serialNumber)
    {
        var idString = serialNumber.Substring(0, 4);
        return ushort.Parse(idString, System.Globalization.NumberStyles.HexNumber);
    }

    /// <summary>
    /// The substrings are checked in the order shown and case-sensitively, so a name containing two
    /// of them gets the earlier one's ID; a null name or no match gives null.
    /// </summary>
    internal static ushort? ExtractIdFromDeviceName(string deviceName)
    {
        if (deviceName == null)
        {
            return null;
        }
        if (deviceName.Contains("IxtaVel"))
        {
            return 0x1100;
        }
        else if (deviceName.Contains("STS"))
        {
            return 0x1200;
        }
        else if (deviceName.Contains("CYREZA"))
        {
            return 0x2000;
        }
        return null;
    }

    /// <summary>
    /// Assumes Device was already set by ConnectToDeviceAsync. An OperationErrorException logs the
    /// manual reset instructions, a NullReferenceException is reported as a port in use, and both
    /// are rethrown.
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
            throw;
        }
        catch (NullReferenceException)
        {
            _logger.Info("Port already in use.");
            throw;
        }
    }
    /// <summary>
    /// Device is cleared before Dispose is called, so Dispose's call back into this method finds no
    /// device and the cycle ends. If closing the stream throws, the error is only traced, and
    /// Device, _stream and DeviceConnected keep their values.
    /// </summary>
    public void DisposeDevice()
    {
        if (Device != null)
        {
            try
            {
                Device.Stream.Close();
                Device = null;
                DeviceConnected = false;
                _stream = null;
                Dispose();
            }
            catch (Exception e)
            {
                _logger.Trace(e, e.Message);
            }
        }
    }
    /// <summary>
    /// A busy bootloader is left connected and the device stays open; when the bootloader is not
    /// connected, the stream is closed without a bootloader disconnect.
    /// </summary>
    public async Task DisconnectDevice()
    {
        if (!Bootloader.IsConnected)
        {
            DisposeDevice();
            return;
        }
        if (!Bootloader.IsIdle)
        {
            _logger.Error("Device is busy.");
            return;
        }
        await Task.Run(() => Bootloader.Disconnect());
        DisposeDevice();
    }
    /// <summary>
    /// Acts only on a discovery-opened port that is still open; otherwise nothing changes. A
    /// VariableSpeedStream is pointed at the port's BaseStream again and given the new speed, so
    /// its BaudRate matches the port's.
    /// </summary>
    public async Task ChangeBaudrate(int baudrate)
    {
        if (_serialPort != null && _serialPort.IsOpen)
        {
            _serialPort.BaudRate = baudrate;
            if (_stream is VariableSpeedStream s)
            {
                s.BaseStream = _serialPort.BaseStream;
                s.BaudRate = _serialPort.BaudRate;
            }
            await Task.Delay(300);
        }
    }
    /// <summary>
    /// The instructions are only written to the log, and a DllNotFoundException raised while
    /// logging is ignored.
    /// </summary>
    public void AskForManualReset()
    {
        _logger.Warn("Firmware upload incomplete. User action required: power-cycle the device and retry firmware upload.");
        _logger.Error("Connection Error");
        string title = "User Action Required";
        string msg = "User action is required to complete the firmware update:" + Environment.NewLine + Environment.NewLine +
                    "1. Unplug all cables from the device" + Environment.NewLine + "2. Wait at least 10 seconds" +
                    Environment.NewLine + "3. Plug the device back in" + Environment.NewLine +
                    "4. Click the ‘Upload Firmware’ button";

        try
        {
            _logger.Info(title);
            _logger.Info(msg);
        }
        catch (DllNotFoundException)
        {
        }
    }

    /// <summary>
    /// Marks the object disposed even when DisposeDevice found nothing to close.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            DisposeDevice();
        }
        _disposed = true;
    }
}
