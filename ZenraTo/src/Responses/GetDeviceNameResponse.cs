/*
 * Wraps the reply to GetName, a fixed 32-byte field decoded with code page 1252.
 */
using System;
using System.Text;

namespace ZenraTo.Responses
{
    class GetDeviceNameResponse: DeviceResponse
    {
        public GetDeviceNameResponse(DeviceResponse response)
            : base(response)
        {
            if (_command != (byte)Commands.Command.GetName)
                throw new ArgumentException("Not a response to get device name.");

            if (IsAck && _data.Length != 32)
                _isValid = false;
        }

        public string GetDeviceName()
        {
            if (IsNack)
                throw new InvalidOperationException("Response in not an ACK.");
            if (IsInvalid)
                throw new InvalidOperationException("Response is not valid.");

            // Trailing NUL and 0xFF bytes are stripped. Code page 1252 maps 0xFF to U+00FF, the
            // '\xFF' trimmed here, so a field filled with 0xFF decodes to an empty string.
            return Encoding.GetEncoding(1252).GetString(_data).TrimEnd('\0', '\xFF');
        }
    }
}
