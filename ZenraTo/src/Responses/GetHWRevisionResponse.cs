/*
 * Wraps the reply to GetHWRevision. An ACK must carry exactly two bytes, which are read into a
 * Version16.
 */
using System;
using Cyreza.EllaNor;

namespace ZenraTo.Responses
{
    class GetHWRevisionResponse: DeviceResponse
    {
        public GetHWRevisionResponse(DeviceResponse response)
            : base(response)
        {
            if (_command != (byte)Commands.Command.GetHWRevision)
                throw new ArgumentException("Not a response to get device HW revision.");

            if (IsAck && _data.Length != 2)
                _isValid = false;
        }

        public Version16 GetHWRevision()
        {
            if (IsNack)
                throw new InvalidOperationException("Response in not an ACK.");
            if (IsInvalid)
                throw new InvalidOperationException("Response is not valid.");
            
            // This command returns all 0xFF if HW rev was never written.
            if (_data[0] == 0xFF && _data[1] == 0xFF)
                return new Version16(0, 0);

            // Reached unless both bytes are 0xFF, the case already mapped to 0.0. A single 0xFF
            // byte, e.g. FF 02, still passes through unchanged.
            return new Version16(_data[0], _data[1]);
        }
    }
}
