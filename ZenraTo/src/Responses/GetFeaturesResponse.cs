/*
 * Wraps the reply to GetFeatures, an ACK of exactly 16 bytes that is turned into 16 flags.
 */
using System;

namespace ZenraTo.Responses
{
    class GetFeaturesResponse: DeviceResponse
    {
        public GetFeaturesResponse(DeviceResponse response)
            : base(response)
        {
            if (_command != (byte)Commands.Command.GetFeatures)
                throw new ArgumentException("Not a response to get features.");

            if (IsAck && _data.Length != 16)
                _isValid = false;
        }

        public bool[] GetFeatures()
        {
            if (IsNack)
                throw new InvalidOperationException("Response in not an ACK.");
            if (IsInvalid)
                throw new InvalidOperationException("Response is not valid.");

            // Each byte becomes the flag at the same index, true for any non-zero value, e.g.
            // bytes 00 01 FF give false, true, true.
            var result = new bool[_data.Length];

            for (int i = 0; i < _data.Length; i++)
                result[i] = (_data[i] != 0);

            return result;
        }
    }
}
