/*
 * Builds every display string once, in the constructor, from deviceInfo, and never updates it
 * afterwards. Each value is checked with IsValid before its Value is read.
 */
using ZenraTo;

namespace BridaVan.ViewModels
{
    /// <summary>
    /// The connected device's info as text for the device info window. A value the device did not
    /// report shows as "-".
    /// </summary>
    public class DisplayedDeviceInfoViewModel
    {
        public string DeviceName { get; private set; }
        public string DeviceId { get; private set; }
        public string SerialNumber { get; private set; }
        public string HWRevision { get; private set; }
        public string BootloaderVersion { get; private set; }
        public string FirmwareVersion { get; private set; }
        public string ValidFirmwarePresent { get; private set; }

        public DisplayedDeviceInfoViewModel(DeviceInfo deviceInfo)
        {
            DeviceName = Show(deviceInfo.DeviceName);
            // The ID shows as at least four uppercase hex digits: 4352 shows as "1100", and 0x1A
            // shows as "001A".
            DeviceId = deviceInfo.ID.IsValid ? deviceInfo.ID.Value.ToString("X4") : "-";
            SerialNumber = Show(deviceInfo.SerialNumber);
            HWRevision = Show(deviceInfo.AssemblyRev);
            BootloaderVersion = Show(deviceInfo.BootloaderVersion);
            // These two fields are not passed to Show because only the Version of FwInfo is shown
            // and the boolean is turned into Yes or No.
            FirmwareVersion = deviceInfo.FwInfo.IsValid ? deviceInfo.FwInfo.Value.Version.ToString() : "-";
            ValidFirmwarePresent = deviceInfo.ValidFirmwarePresent.IsValid ? (deviceInfo.ValidFirmwarePresent.Value ? "Yes" : "No") : "-";
        }

        /// <summary>
        /// The text comes from the value's own ToString, so its format depends on T.
        /// </summary>
        private static string Show<T>(DeviceInfoValue<T> value)
        {
            return value.IsValid ? value.Value.ToString() : "-";
        }
    }
}
