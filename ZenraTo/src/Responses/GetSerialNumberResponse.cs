/*
 * Wraps the reply to GetSerialNumber, exactly eight data bytes decoded as ASCII. The length check
 * also applies to NACKs, which therefore become invalid.
 */
using System;
using System.Text;
using Cyreza.EllaNor;

namespace ZenraTo.Responses
{
    class GetSerialNumberResponse: DeviceResponse
    {
        public GetSerialNumberResponse(DeviceResponse response)
            : base(response)
        {
            if (_command != (byte)Commands.Command.GetSerialNumber)
                throw new ArgumentException("Not a response to get serial number.");

            if (_data.Length != 8)
                _isValid = false;
        }

        public string GetSerialNumber()
        {
            if (IsNack)
                throw new InvalidOperationException("Response in not an ACK.");
            if (IsInvalid)
                throw new InvalidOperationException("Response is not valid.");

            // Trailing NULs are dropped, so a serial shorter than eight characters and padded with
            // zeros comes back without the padding.
            return Encoding.ASCII.GetString(_data).TrimEnd('\0');
        }
    }
}
