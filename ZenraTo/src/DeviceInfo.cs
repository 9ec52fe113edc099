using System;
using System.Linq;
using Cyreza.EllaNor;

namespace ZenraTo
{
    #region Device information

    /// <summary>Contains a device info representation, wrapped in a DeviceInfoValue for convenience.</summary>
    /// <typeparam name="T">The data type of the value.</typeparam>
    public class DeviceInfoValue<T>
    {
        /// <summary>Gets or sets whether the value is readable from the device, and needs to be refreshed.</summary>
        public bool ToUpdate { get; set; }

        /// <summary>
        /// For value types _value is never null, so IsValid depends only on _isValid.
        /// </summary>
        T _value;
        bool _isValid;

        /// <summary>Gets or sets whether the value is valid.</summary>
        public bool IsValid { get { if (_value == null) { return false; } return _isValid; } set { _isValid = value; } }

        /// <summary>Gets or sets the actual value.</summary>
        public T Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
                // Setting null leaves _isValid unchanged; setting a non-null value marks it valid.
                if (_value != null) { _isValid = true; }
            }
        }

        public DeviceInfoValue()
        {
            // New values start flagged for update so the first refresh reads every property.
            this.ToUpdate = true;
        }
    }

    /// <summary>
    /// Holds the device values read from the bootloader, each with its own valid and update flags.
    /// </summary>
    public class DeviceInfo
    {
        /// <summary>Gets or sets the bootloader version.</summary>
        public DeviceInfoValue<Version16> BootloaderVersion { get; set; }

        /// <summary>Gets or sets whether the device has been initialized.</summary>
        public DeviceInfoValue<bool> IsInitialized { get; set; }

        /// <summary>Gets or sets the device ICID.</summary>
        public DeviceInfoValue<ushort> ICID { get; set; }

        /// <summary>Gets or sets the device ID.</summary>
        public DeviceInfoValue<ushort> ID { get; set; }

        /// <summary>Gets or sets the device hardware revision.</summary>
        public DeviceInfoValue<Version16> HWRevision { get; set; }

        /// <summary>Gets or sets the date/time that the device was last initialized.</summary>
        public DeviceInfoValue<DeviceDateTime> InitDateTime { get; set; }

        /// <summary>Gets or sets the device serial number.</summary>
        public DeviceInfoValue<string> SerialNumber { get; set; }

        /// <summary>Gets or sets the device name.</summary>
        public DeviceInfoValue<string> DeviceName { get; set; }

        /// <summary>Gets or sets whether valid firmware is found.</summary>
        public DeviceInfoValue<bool> ValidFirmwarePresent { get; set; }

        /// <summary>Gets or sets the minimum firmware version compatible with this bootloader.</summary>
        public DeviceInfoValue<Version24> MinFwVer { get; set; }

        /// <summary>Gets or sets currently installed firmware version.</summary>
        public DeviceInfoValue<FwInfo> FwInfo { get; set; }

        /// <summary>Gets or sets oscillator details.</summary>
        public DeviceInfoValue<OscInfo> OscInfo { get; set; }

        /// <summary>Gets the assembly revision: the hardware revision read from the device, wrapped in an AssemblyRevision.</summary>
        public DeviceInfoValue<AssemblyRevision> AssemblyRev
        {
            get { return new DeviceInfoValue<AssemblyRevision> { Value = this.HWRevision.IsValid ? new AssemblyRevision { HwRevision = this.HWRevision.Value } : null }; }
        }

        /// <summary>Initializes a new instance of the DeviceInfo class.</summary>
        public DeviceInfo()
        {
            this.BootloaderVersion = new DeviceInfoValue<Version16>();
            this.IsInitialized = new DeviceInfoValue<bool>();
            this.ICID = new DeviceInfoValue<ushort>();
            this.ID = new DeviceInfoValue<ushort>();
            this.HWRevision = new DeviceInfoValue<Version16>();
            this.InitDateTime = new DeviceInfoValue<DeviceDateTime>();
            this.SerialNumber = new DeviceInfoValue<string>();
            this.DeviceName = new DeviceInfoValue<string>();
            this.ValidFirmwarePresent = new DeviceInfoValue<bool>();
            this.MinFwVer = new DeviceInfoValue<Version24>();
            this.FwInfo = new DeviceInfoValue<FwInfo>();
            this.OscInfo = new DeviceInfoValue<OscInfo>();
        }

        /// <summary>Copies all values and update flags From this instance to destination.</summary>
        public void CopyTo(DeviceInfo destination)
        {
            if (destination == null) { throw new ArgumentNullException("destination"); }

            // Values are copied before flags; the two copies are independent, so order does not
            // change the result.
            this.CopyValuesTo(destination);
            this.CopyUpdateFlagsTo(destination);
        }

        /// <summary>Copies all values (but not update flags) From this instance to destination.</summary>
        public void CopyValuesTo(DeviceInfo destination)
        {
            if (destination == null) { throw new ArgumentNullException("destination"); }

            // Value is set before IsValid because setting a non-null value forces IsValid true;
            // the following line restores the source's flag.
            destination.BootloaderVersion.Value = this.BootloaderVersion.Value;
            destination.BootloaderVersion.IsValid = this.BootloaderVersion.IsValid;

            destination.IsInitialized.Value = this.IsInitialized.Value;
            destination.IsInitialized.IsValid = this.IsInitialized.IsValid;

            destination.ICID.Value = this.ICID.Value;
            destination.ICID.IsValid = this.ICID.IsValid;

            destination.ID.Value = this.ID.Value;
            destination.ID.IsValid = this.ID.IsValid;

            destination.HWRevision.Value = this.HWRevision.Value;
            destination.HWRevision.IsValid = this.HWRevision.IsValid;

            destination.InitDateTime.Value = this.InitDateTime.Value;
            destination.InitDateTime.IsValid = this.InitDateTime.IsValid;

            destination.SerialNumber.Value = this.SerialNumber.Value;
            destination.SerialNumber.IsValid = this.SerialNumber.IsValid;

            destination.DeviceName.Value = this.DeviceName.Value;
            destination.DeviceName.IsValid = this.DeviceName.IsValid;

            destination.ValidFirmwarePresent.Value = this.ValidFirmwarePresent.Value;
            destination.ValidFirmwarePresent.IsValid = this.ValidFirmwarePresent.IsValid;

            destination.MinFwVer.Value = this.MinFwVer.Value;
            destination.MinFwVer.IsValid = this.MinFwVer.IsValid;

            // Reference-type values such as FwInfo and OscInfo are shared with the source, not
            // cloned.
            destination.FwInfo.Value = this.FwInfo.Value;
            destination.FwInfo.IsValid = this.FwInfo.IsValid;

            destination.OscInfo.Value = this.OscInfo.Value;
            destination.OscInfo.IsValid = this.OscInfo.IsValid;
        }

        /// <summary>Copies all the update flags From this instance to destination.</summary>
        public void CopyUpdateFlagsTo(DeviceInfo destination)
        {
            if (destination == null) { throw new ArgumentNullException("destination"); }

            destination.BootloaderVersion.ToUpdate = this.BootloaderVersion.ToUpdate;
            destination.IsInitialized.ToUpdate = this.IsInitialized.ToUpdate;
            destination.ICID.ToUpdate = this.ICID.ToUpdate;
            destination.ID.ToUpdate = this.ID.ToUpdate;
            destination.HWRevision.ToUpdate = this.HWRevision.ToUpdate;
            destination.InitDateTime.ToUpdate = this.InitDateTime.ToUpdate;
            destination.SerialNumber.ToUpdate = this.SerialNumber.ToUpdate;
            destination.DeviceName.ToUpdate = this.DeviceName.ToUpdate;
            destination.ValidFirmwarePresent.ToUpdate = this.ValidFirmwarePresent.ToUpdate;
            destination.MinFwVer.ToUpdate = this.MinFwVer.ToUpdate;
            destination.FwInfo.ToUpdate = this.FwInfo.ToUpdate;
            destination.OscInfo.ToUpdate = this.OscInfo.ToUpdate;
        }

        /// <summary>Sets the ToUpdate flags to all.</summary>
        public void SetAllToUpdate(bool value)
        {
            this.BootloaderVersion.ToUpdate = value;
            this.IsInitialized.ToUpdate = value;
            this.ICID.ToUpdate = value;
            this.ID.ToUpdate = value;
            this.HWRevision.ToUpdate = value;
            this.InitDateTime.ToUpdate = value;
            this.SerialNumber.ToUpdate = value;
            this.DeviceName.ToUpdate = value;
            this.ValidFirmwarePresent.ToUpdate = value;
            this.MinFwVer.ToUpdate = value;
            this.FwInfo.ToUpdate = value;
            this.OscInfo.ToUpdate = value;
        }

        /// <summary>Sets the IsValid flags to all false.</summary>
        public void InvalidateAll()
        {
            // Values are kept; only the flags change, so a later non-null Value set revalidates
            // them.
            this.BootloaderVersion.IsValid = false;
            this.IsInitialized.IsValid = false;
            this.ICID.IsValid = false;
            this.ID.IsValid = false;
            this.HWRevision.IsValid = false;
            this.InitDateTime.IsValid = false;
            this.SerialNumber.IsValid = false;
            this.DeviceName.IsValid = false;
            this.ValidFirmwarePresent.IsValid = false;
            this.MinFwVer.IsValid = false;
            this.FwInfo.IsValid = false;
            this.OscInfo.IsValid = false;
        }

        /// <summary>Gets the total number of properties to refresh.</summary>
        /// <returns>Returns the number of properties flagged for update.</returns>
        public int PropertiesToUpdateCount()
        {
            // Counts flagged entries, e.g. for sizing progress over a refresh; the result ranges
            // from 0 to 12.
            int ret = 0;

            if (this.BootloaderVersion.ToUpdate) { ret++; }
            if (this.IsInitialized.ToUpdate) { ret++; }
            if (this.ICID.ToUpdate) { ret++; }
            if (this.ID.ToUpdate) { ret++; }
            if (this.HWRevision.ToUpdate) { ret++; }
            if (this.InitDateTime.ToUpdate) { ret++; }
            if (this.SerialNumber.ToUpdate) { ret++; }
            if (this.DeviceName.ToUpdate) { ret++; }
            if (this.ValidFirmwarePresent.ToUpdate) { ret++; }
            if (this.MinFwVer.ToUpdate) { ret++; }
            if (this.FwInfo.ToUpdate) { ret++; }
            if (this.OscInfo.ToUpdate) { ret++; }

            return ret;
        }

        /// <summary>Gets a human readable string indicating the IC.</summary>
        public string GetICName()
        {
            // Returns null when the ID was never read, but "unknown" for a read ID with no
            // matching name.
            if (!this.ICID.IsValid) { return null; }

            switch (this.ICID.Value)
            {
                case 256:
                    return "PIC24HJ128GP504";

                case 272:
                    return "PIC24HJ128GP502";

                default:
                    return "unknown";
            }
        }
    }

    #endregion
}
