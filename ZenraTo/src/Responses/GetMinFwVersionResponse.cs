/*
 * Wraps the reply to GetMinFWVersion, whose ACK may be empty or four bytes long.
 */
using System;
using Cyreza.EllaNor;

namespace ZenraTo.Responses
{
    class GetMinFwVersionResponse: DeviceResponse
    {
        public GetMinFwVersionResponse(DeviceResponse response)
            : base(response)
        {
            if (_command != (byte)Commands.Command.GetMinFWVersion)
                throw new ArgumentException("Not a response to get minimum firmware version.");

            if (IsAck && Data.Length != 0 && Data.Length != 4)
                _isValid = false;
        }

        public Version24 GetMinFwVer()
        {
            if (IsNack)
                throw new InvalidOperationException("Response in not an ACK.");
            if (IsInvalid)
                throw new InvalidOperationException("Response is not valid.");
            // An empty ACK yields a default-constructed Version24 instead of failing.
            if (_data.Length == 0)
                return new Version24();

            // Only the first three of the four bytes are read; the last byte is ignored.
            return new Version24(_data[0], _data[1], _data[2]);
        }
    }
}
