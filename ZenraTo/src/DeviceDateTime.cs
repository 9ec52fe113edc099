using System;
using System.Globalization;
using Cyreza.EllaNor;

namespace ZenraTo
{
    /// <summary>
    /// Type used to assist conversion of <c>DateTime</c> objects into device-format bytes and visa versa.
    /// </summary>
    public struct DeviceDateTime
    {
        #region Private Fields

        /// <summary>
        /// The 32-bit format counts signed seconds from this reference date, so an int spans
        /// roughly 1901 to 2038.
        /// </summary>
        private static System.DateTime _refDateTime = new System.DateTime(1970, 1, 1);
        private static System.DateTime _intMinDateTime = _refDateTime + new System.TimeSpan(0, 0, int.MinValue);
        private static System.DateTime _intMaxDateTime = _refDateTime + new System.TimeSpan(0, 0, int.MaxValue);
        /// <summary>
        /// Dates from 1900 up to the int minimum are folded into the values above the int maximum,
        /// so _maxDateTime is moved back by the same span to keep the total range within 2^32
        /// seconds.
        /// </summary>
        private static System.DateTime _minDateTime = new System.DateTime(1900, 1, 1);
        private static System.DateTime _maxDateTime =
            _intMaxDateTime - (_intMinDateTime - _minDateTime);

        private bool _isValid;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the DateTime value represented by the instance.
        /// </summary>
        public DateTime Value { get; private set; }
        /// <summary>
        /// Gets whether the instance represents a valid DateTime value.
        /// </summary>
        public bool IsValid
        {
            get
            {
                // Both the flag and the range matter: a default-constructed instance, or one built
                // from a short byte array, is never valid.
                return _isValid && Value >= _minDateTime && Value <= _maxDateTime;
            }
        }

        #endregion

        /// <summary>
        /// Instantiate a new <c>DeviceDateTime</c> structure with the specified <c>DateTime</c> value.
        /// </summary>
        /// <param name="value">Value to represent for the device or bootloader.</param>
        public DeviceDateTime(DateTime value)
            : this()
        {
            // Rebuilding from the components drops milliseconds and Kind, so values that differ
            // only below one second compare equal.
            this.Value = new DateTime(value.Year, value.Month, value.Day,
                                      value.Hour, value.Minute, value.Second);
            this._isValid = true;
        }

        /// <summary>
        /// Instantiate a new <c>DeviceDateTime</c> structure using the 32-bit binary format.
        /// </summary>
        /// <param name="binaryValue">Binary value to extract a time from.</param>
        public DeviceDateTime(int binaryValue)
            : this()
        {
            // If the value is before or on the last second before the maximum
            if (binaryValue <= new DeviceDateTime(_maxDateTime).ToBinary())
                this.Value = _refDateTime + new TimeSpan(0, 0, binaryValue);
            else
                this.Value =
                    _minDateTime + new TimeSpan(0, 0, binaryValue -
                                                          new DeviceDateTime(_minDateTime).ToBinary());
            this._isValid = true;
        }

        /// <summary>
        /// Instantiate a new <c>DeviceDateTime</c> using the 6-byte structure.
        /// </summary>
        /// <param name="structData">6-byte structure containing 8-bit unsigned year (from 2000),
        /// month, day, hour, minute, and second values.</param>
        public DeviceDateTime(byte[] structData)
            : this()
        {
            // Any length other than 6 leaves the instance invalid instead of throwing;
            // out-of-range fields still throw from the DateTime constructor.
            if (structData.Length != 6)
                return;
            // The year byte is an offset from 2000, so only years 2000 through 2255 can be
            // represented.
            int year = structData[0] + 2000;
            int month = structData[1];
            int day = structData[2];
            int hour = structData[3];
            int minute = structData[4];
            int second = structData[5];
            this.Value = new DateTime(year, month, day, hour, minute, second);
            this._isValid = true;
        }

        #region Static Members

        /// <summary>
        /// Get the expected buffer size for network time data for a given bootloader version.
        /// </summary>
        /// <param name="bootloaderVersion">Bootloader version to use for check.</param>
        /// <returns><c>int</c></returns>
        public static int Size(Version16 bootloaderVersion)
        {
            // Bootloaders before 2.10 use the 4-byte seconds count; 2.10 and later use the 6-byte
            // structure.
            if (bootloaderVersion < new Version16(2, 10))
                return sizeof(int);
            else
                return 6;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Convert the represented <c>DateTime</c> value into a 32-bit binary format.
        /// </summary>
        /// <returns><c>int</c></returns>
        public int ToBinary()
        {
            // An invalid instance encodes as 0, which is the same as the reference date itself.
            if (!this.IsValid)
                return 0;

            int seconds;
            if (Value < _intMinDateTime)
            {   // Chronology goes MinValue to MaxValue
                // Dates earlier than the int minimum continue past the maximum; for example
                // _minDateTime encodes as max + 1, which in int arithmetic may wrap around.
                seconds = new DeviceDateTime(_maxDateTime).ToBinary() +
                          ((int)(Value - _minDateTime).TotalSeconds) + 1;
            }
            else
            {   // Chronology goes from negative to positive seconds since the start of the reference date
                seconds = (int)(Value - _refDateTime).TotalSeconds;
            }

            return seconds;
        }

        /// <summary>
        /// Get an array of bytes representing the <c>DeviceDateTime</c>.
        /// </summary>
        /// <param name="bootloaderVersion">Bootloader version for which to format <c>bytes</c>.</param>
        /// <returns>byte[]</returns>
        public byte[] GetBytes(Version16 bootloaderVersion)
        {
            if (!this.IsValid)
                return null;

            // GetBytes must use the same version threshold as Size so the buffer length agrees
            // with the bytes produced.
            if (bootloaderVersion < new Version16(2, 10))
                return this._GetBytesTime_t();
            else
                return this._GetBytesNewStruct();
        }

        /// <summary>
        /// Get a string containing the represented <c>DateTime</c> value.
        /// </summary>
        /// <returns><c>string</c></returns>
        public override string ToString()
        {
            return Value.ToString(CultureInfo.CurrentCulture);
        }
        /// <summary>
        /// Get the hash code for the current instance.
        /// </summary>
        /// <returns>32-bit integer.</returns>
        public override int GetHashCode()
        {
            // Invalid instances all hash to 0, the same as a valid instance at the reference date.
            return this.ToBinary();
        }

        /// <summary>
        /// Test if the current instance is equivalent to a specified instance or object.
        /// </summary>
        /// <param name="obj">Object to test against.</param>
        /// <returns><c>bool</c></returns>
        public override bool Equals(object obj)
        {
            if (!(obj is DeviceDateTime))
                return false;
            // Equality compares binary encodings, so two invalid instances are equal to each other
            // and to the reference date.
            return this.GetHashCode() == obj.GetHashCode();
        }

        /// <summary>
        /// Test a device date/time structure for equality with another value.
        /// </summary>
        /// <param name="dt1">Value to test against.</param>
        /// <param name="dt2">Value to test against.</param>
        /// <returns><c>bool</c></returns>
        public static bool operator ==(DeviceDateTime dt1, DeviceDateTime dt2)
        {
            return dt1.Equals(dt2);
        }
        /// <summary>
        /// Test a device date/time structure for inequality with another value.
        /// </summary>
        /// <param name="dt1">Value to test against.</param>
        /// <param name="dt2">Value to test against.</param>
        /// <returns><c>bool</c></returns>
        public static bool operator !=(DeviceDateTime dt1, DeviceDateTime dt2)
        {
            return !(dt1 == dt2);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Get a bytearray in time_t format for the represented <c>DateTime</c> value.
        /// </summary>
        /// <returns>byte[]</returns>
        private byte[] _GetBytesTime_t()
        {
            int seconds = this.ToBinary();
            // Bytes are written most significant first (big-endian), regardless of the host's byte
            // order.
            return new byte[]
            {
                (byte)(seconds >> 0x18),
                (byte)(seconds >> 0x10),
                (byte)(seconds >> 0x08),
                (byte)seconds
            };
        }
        /// <summary>
        /// Get a bytearray in Cyreza device structure format for the represented <c>DateTime</c> value.
        /// </summary>
        /// <returns>byte[]</returns>
        private byte[] _GetBytesNewStruct()
        {
            // Year is stored minus 2000 and truncated to one byte, matching the 6-byte
            // constructor.
            return new byte[]
            {
                (byte)(Value.Year - 2000),
                (byte)Value.Month,
                (byte)Value.Day,
                (byte)Value.Hour,
                (byte)Value.Minute,
                (byte)Value.Second,
            };
        }

        #endregion
    }
}
