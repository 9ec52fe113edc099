/*
 * Wraps the reply to GetICID, two data bytes combined into a big-endian ushort. A NACK stays valid
 * because the length check applies only to ACKs.
 */
using System;

namespace ZenraTo.Responses
{
    class GetICIDResponse: DeviceResponse
    {
        public GetICIDResponse(DeviceResponse response)
            : base(response)
        {
            if (_command != (byte)Commands.Command.GetICID)
                throw new ArgumentException("Not a response to get IC ID.");

            if (IsAck && _data.Length != 2)
                _isValid = false;
        }

        public ushort GetICID()
        {
            if (IsNack)
                throw new InvalidOperationException("Response in not an ACK.");
            if (IsInvalid)
                throw new InvalidOperationException("Response is not valid.");
            // e.g. bytes 0xAB 0xCD give 0xABCD.
            return (ushort)((_data[0] << 8) + (_data[1]));
        }
    }
}
