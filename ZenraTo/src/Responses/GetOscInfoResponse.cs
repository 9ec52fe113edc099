/*
 * Wraps the reply to GetOSCInfo, which must carry exactly 20 bytes, all handed to OscInfo. The
 * length check is not limited to ACKs, so a one-byte NACK is marked invalid and GetOscInfo then
 * fails as not valid.
 */
using System;

namespace ZenraTo.Responses
{
    class GetOscInfoResponse: DeviceResponse
    {
        public GetOscInfoResponse(DeviceResponse response)
            : base(response)
        {
            if (_command != (byte)Commands.Command.GetOSCInfo)
                throw new ArgumentException("Not a response to get osc info.");

            if (_data.Length != 20)
                _isValid = false;
        }

        public OscInfo GetOscInfo()
        {
            if (IsNack)
                throw new InvalidOperationException("Response in not an ACK.");
            if (IsInvalid)
                throw new InvalidOperationException("Response is not valid.");

            return new OscInfo(_data);
        }
    }
}
