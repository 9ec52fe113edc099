namespace ZenraTo
{
    /// <summary>
    /// Names for the device-check error codes a device answers an upload with when the firmware
    /// does not fit it; OperationErrorException.ErrorCode is compared with them.
    /// </summary>
    public static class OperationErrorCode
    {
        /// <summary>The firmware is for another device ID.</summary>
        public const ErrorCode DeviceIDMismatch = ErrorCode.DevCheckDevID;

        /// <summary>The firmware does not support the device's hardware revision.</summary>
        public const ErrorCode UnsupportedRevision = ErrorCode.DevCheckHWRev;

        /// <summary>The firmware does not support this unit (its serial number check failed).</summary>
        public const ErrorCode UnsupportedHardware = ErrorCode.DevCheckSerialNumber;

        /// <summary>The firmware needs another bootloader version.</summary>
        public const ErrorCode UnsupportedBootloader = ErrorCode.DevCheckBLVer;
    }
}
