/*
 * Wraps the reply to GetDeviceID, whose two data bytes form a big-endian ushort. The length check
 * also covers NACKs, so a one-byte NACK is marked invalid.
 */
using System;

namespace ZenraTo.Responses
{
    class GetDeviceIDResponse: DeviceResponse
    {
        public GetDeviceIDResponse(DeviceResponse response)
            : base(response)
        {
            if (_command != (byte)Commands.Command.GetDeviceID)
                throw new ArgumentException("Not a response to get device ID.");

            if (_data.Length != 2)
                _isValid = false;
        }

        public ushort GetDeviceID()
        {
            if (IsNack)
                throw new InvalidOperationException("Response in not an ACK.");
            if (IsInvalid)
                throw new InvalidOperationException("Response is not valid.");
            // e.g. bytes 0x12 0x34 give 0x1234.
            return (ushort)((_data[0] << 8) + (_data[1]));
        }
    }
}
