/*
 * Wraps the reply to IsDeviceInitialized, whose ACK must carry exactly one byte.
 */
using System;

namespace ZenraTo.Responses
{
    class IsDeviceInitializedResponse: DeviceResponse
    {

        public IsDeviceInitializedResponse(DeviceResponse response)
            : base(response)
        {
            if (_command != (byte)Commands.Command.IsDeviceInitialized)
                throw new ArgumentException("Not a response to is device initialized.");

            if (IsAck && _data.Length != 1)
                _isValid = false;
        }

        public bool GetIsDeviceInitialized()
        {
            if (IsNack)
                throw new InvalidOperationException("Response in not an ACK.");
            if (IsInvalid)
                throw new InvalidOperationException("Response is not valid.");

            // Any non-zero byte means initialized; only 0x00 means not initialized.
            return (_data[0] == 0x00) ? false : true;
        }
    }
}
