using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using NLog;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;

namespace BridaVan;

/// <summary>
/// Finds what the updater can connect to: paired Bluetooth serial ports, FTDI USB serial ports,
/// paired Bluetooth LE devices with a UART service, and every COM port for the manual dialog.
/// </summary>
internal static class DeviceQuery
{
    // The speed a Bluetooth serial link is opened at, as for Cyreza11xxBluetoothResetter.
    private const int BluetoothBaudrate = 115200;

    private static Logger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// The outgoing serial port of each paired Bluetooth device, named after the device. Ports
    /// whose address matches no named device (such as incoming ports) are left out.
    /// </summary>
    public static async Task<IEnumerable<CyrezaDevice>> GetBluetoothComPortsAsync()
    {
        List<BluetoothMetaData> bluetoothDevices = await PnpUtility.GetBluetoothDevices();
        List<PortMetaData> ports = await PnpUtility.GetPortDevices();

        var ret = new List<CyrezaDevice>();
        foreach (PortMetaData port in ports)
        {
            BluetoothMetaData device = bluetoothDevices.FirstOrDefault(x => !string.IsNullOrEmpty(x.Address)
                && x.Address == port.Address && !string.IsNullOrEmpty(x.Name));
            string comPort = GetComPortName(port.Port);
            if (device == null || comPort == null)
            {
                continue;
            }

            ret.Add(new CyrezaDevice(comPort, BluetoothBaudrate)
            {
                DeviceName = device.Name,
                DeviceID = CyrezaDevice.ExtractIdFromDeviceName(device.Name) ?? 0,
                DeviceImage = DeviceImage.Bluetooth
            });
        }
        return ret;
    }

    /// <summary>
    /// The FTDI USB serial ports. They carry no device name, so connecting to one asks the device
    /// for its ID and tries each firmware baud rate, as for a port entered by hand.
    /// </summary>
    public static Task<List<CyrezaDevice>> GetFtdiComPortsAsync()
    {
        return Task.Run(() =>
        {
            var ret = new List<CyrezaDevice>();
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity WHERE DeviceID LIKE 'FTDIBUS%' AND PNPClass = 'Ports'"))
                {
                    foreach (ManagementBaseObject port in searcher.Get())
                    {
                        string comPort = GetComPortName(port["Name"] as string);
                        if (comPort != null)
                        {
                            ret.Add(new CyrezaDevice(comPort, 0) { DeviceImage = DeviceImage.Usb });
                        }
                    }
                }
            }
            catch (ManagementException e)
            {
                _logger.Debug(e, "FTDI port query failed: " + e.Message);
            }
            return ret;
        });
    }

    /// <summary>
    /// The paired Bluetooth LE devices that offer the UART service, each with its own stream.
    /// </summary>
    public static async Task<List<CyrezaDevice>> GetBluetoothLEDevicesAsync()
    {
        var ret = new List<CyrezaDevice>();
        try
        {
            string selector = GattDeviceService.GetDeviceSelectorFromUuid(BleUartStream.UartServiceUuid);
            foreach (DeviceInformation service in await DeviceInformation.FindAllAsync(selector))
            {
                ret.Add(new CyrezaDevice(new BleUartStream(service.Id), true)
                {
                    // A name is needed: a device without one would be taken for a port entered by hand.
                    DeviceName = string.IsNullOrEmpty(service.Name) ? service.Id : service.Name,
                    DeviceImage = DeviceImage.BluetoothLE
                });
            }
        }
        catch (Exception e)
        {
            _logger.Debug(e, "Bluetooth LE query failed: " + e.Message);
        }
        return ret;
    }

    /// <summary>
    /// Every serial port on the machine, by name.
    /// </summary>
    public static Task<List<ComPort>> GetAllComPortsAsync()
    {
        return Task.Run(() => SerialPort.GetPortNames()
            .Distinct()
            .OrderBy(x => x.Length)
            .ThenBy(x => x)
            .Select(x => new ComPort { Name = x })
            .ToList());
    }

    /// <summary>
    /// The port name in a friendly name such as "USB Serial Port (COM3)", or null.
    /// </summary>
    private static string GetComPortName(string friendlyName)
    {
        Match match = Regex.Match(friendlyName ?? "", @"\((COM\d+)\)");
        return match.Success ? match.Groups[1].Value : null;
    }
}
