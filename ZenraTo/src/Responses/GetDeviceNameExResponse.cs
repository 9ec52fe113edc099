/*
 * Wraps the reply to GetNameEx. An ACK may carry 0 to 64 bytes, and an empty ACK yields an empty
 * string.
 */
using System;
using System.Text;

namespace ZenraTo.Responses
{
    class GetDeviceNameExResponse: DeviceResponse
    {
        public GetDeviceNameExResponse(DeviceResponse response)
            : base(response)
        {
            if (_command != (byte)Commands.Command.GetNameEx)
                throw new ArgumentException("Not a response to get device name extended.");

            if (IsAck && _data.Length > 64)
                _isValid = false;
        }

        public string GetDeviceNameEx()
        {
            if (IsNack)
                throw new InvalidOperationException("Response in not an ACK.");
            if (IsInvalid)
                throw new InvalidOperationException("Response is not valid.");

            // Unlike GetDeviceName, no trailing characters are trimmed, and ASCII decoding turns
            // bytes above 0x7F into '?'.
            return Encoding.ASCII.GetString(_data);
        }
    }
}
