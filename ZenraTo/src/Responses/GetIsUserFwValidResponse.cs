/*
 * Wraps the reply to IsUserFirmwareValid. The one-byte length check also covers NACKs, but a NACK
 * always carries one byte, so it stays valid.
 */
using System;

namespace ZenraTo.Responses
{
    class GetIsUserFwValidResponse: DeviceResponse
    {
        public GetIsUserFwValidResponse(DeviceResponse response)
            : base(response)
        {
            if (_command != (byte)Commands.Command.IsUserFirmwareValid)
                throw new ArgumentException("Not a response to is user firmware valid.");

            if (_data.Length != 1)
                _isValid = false;
        }

        public bool GetIsUserFwValid()
        {
            if (IsNack)
                throw new InvalidOperationException("Response in not an ACK.");
            if (IsInvalid)
                throw new InvalidOperationException("Response is not valid.");
            // Any non-zero byte counts as valid firmware; only 0x00 gives false.
            return (_data[0] == 0x00) ? false : true;
        }
    }
}
