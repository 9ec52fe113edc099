/*
 * Wraps the reply to GetInitDateTime, whose ACK carries either 4 or 6 bytes; each form goes to a
 * different DeviceDateTime constructor.
 */
using System;
using Cyreza.EllaNor;

namespace ZenraTo.Responses
{
    class GetInitDateTimeResponse: DeviceResponse
    {
        public GetInitDateTimeResponse(DeviceResponse response)
            : base(response)
        {
            if (_command != (byte)Commands.Command.GetInitDateTime)
                throw new ArgumentException("Not a response to get init date.");

            if (IsAck && _data.Length != 4 && _data.Length != 6)
                _isValid = false;
        }

        public DeviceDateTime GetInitDateTime()
        {
            if (IsNack)
                throw new InvalidOperationException("Response in not an ACK");
            if (IsInvalid)
                throw new InvalidOperationException("Response is not valid.");

            // Four bytes are packed big-endian into one int, e.g. 00 00 01 02 gives 258, and a
            // first byte of 0x80 or more makes the int negative. Six bytes are passed on as the
            // raw array.
            if (_data.Length == 4)
                return new DeviceDateTime((_data[0] << 24) | (_data[1] << 16) | (_data[2] << 8) | (_data[3]));
            else
                return new DeviceDateTime(_data);
        }
    }
}
