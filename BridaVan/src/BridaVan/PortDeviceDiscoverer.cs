/*
 * Lists Bluetooth-enumerated Plug and Play entries through WMI, with one query for Bluetooth-class
 * devices and one for serial port entries, and reads each entry's friendly name and Bluetooth
 * address. Each entry's properties are read on a separate task that adds to a shared list under a
 * lock, so the result order follows task completion, not query order. A ManagementException while
 * the query is enumerated gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using BridaVan.Properties;

namespace BridaVan;

internal class BluetoothMetaData
{
    public string Address;
    public string Name;
}

internal class PortMetaData
{
    public string Address;
    /// <summary>
    /// Holds the entry's friendly name as read by GetPortDevices.
    /// </summary>
    public string Port;
}

internal class PnpUtility
{
    const string BluetoothAddressKey = "DEVPKEY_Bluetooth_DeviceAddress";
    const string FriendlyNameKey = "DEVPKEY_Device_FriendlyName";

    public static async Task<List<BluetoothMetaData>> GetBluetoothDevices()
    {
        List<BluetoothMetaData> ret = new List<BluetoothMetaData>();

        using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE DeviceId LIKE '%BTHENUM%' AND PNPClass = 'Bluetooth' ");

        List<Task> tasks;
        try
        {
            tasks = new List<Task>(searcher.Get().Cast<ManagementObject>().Select(x => Task.Run(() =>
            {
                var metaData = new BluetoothMetaData
                {
                    Name = GetDeviceProperty(x, FriendlyNameKey),
                    Address = GetDeviceProperty(x, BluetoothAddressKey)
                };
                // Adds from the parallel tasks are serialized by locking the list itself.
                lock (ret) ret.Add(metaData);
            })).ToList());
        }
        catch (ManagementException)
        {
            return new List<BluetoothMetaData>();
        }

        // Errors thrown inside a task surface here rather than in the catch above, which covers
        // only the query and task creation.
        await Task.WhenAll(tasks);
        return ret;
    }
    public static async Task<List<PortMetaData>> GetPortDevices()
    {
        List<PortMetaData> ret = new List<PortMetaData>();

        using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE DeviceId LIKE '%BTHENUM%' AND PNPClass = 'Ports' ");

        List<Task> tasks;
        try
        {
            tasks = new List<Task>(searcher.Get().Cast<ManagementObject>().Select(x => Task.Run(() =>
            {
                var metaData = new PortMetaData
                {
                    Port = GetDeviceProperty(x, FriendlyNameKey),
                    Address = GetDeviceProperty(x, BluetoothAddressKey)
                };
                lock (ret) ret.Add(metaData);
            })).ToList());
        }
        catch (ManagementException)
        {
            return new List<PortMetaData>();
        }

        await Task.WhenAll(tasks);
        return ret;
    }

    /// <summary>
    /// Invokes the entity's GetDeviceProperties method for the single key and returns the first
    /// result's Data value as text, or an empty string when that value is missing.
    /// </summary>
    private static string GetDeviceProperty(ManagementObject device, string propertyName)
    {
        var deviceMethodParams = device.GetMethodParameters("GetDeviceProperties");
        deviceMethodParams["devicePropertyKeys"] = new[] { propertyName };
        var properties = (ManagementBaseObject[])device.InvokeMethod("GetDeviceProperties", deviceMethodParams, null)
            .GetPropertyValue("deviceProperties");
        return properties[0].Properties.Cast<PropertyData>().Where(x => x.Name == "Data").Select(x => x.Value?.ToString()).FirstOrDefault() ?? "";
    }
}
