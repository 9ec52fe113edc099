/*
 * Wraps the reply to GetAssemblyRev, an ACK of exactly four data bytes. Only the first three are
 * read into a Version24, and three leading 0xFF bytes, meaning the value was never written, come
 * back as 0.0.0.
 */
using System;
using Cyreza.EllaNor;

namespace ZenraTo.Responses
{
    class GetAssemblyRevResponse: DeviceResponse
    {
        public GetAssemblyRevResponse(DeviceResponse response)
            : base(response)
        {
            if (_command != (byte)Commands.Command.GetAssemblyRev)
                throw new ArgumentException("Not a response to get assembly revision.");

            if (IsAck && _data.Length != 4)
                _isValid = false;
        }

        public Version24 GetAssemblyRev()
        {
            if (IsNack)
                throw new InvalidOperationException("Response in not an ACK.");
            if (IsInvalid)
                throw new InvalidOperationException("Response is not valid.");

            // This command returns all 0xFF if assembly rev was never written.
            if (_data[0] == 0xFF && _data[1] == 0xFF && _data[2] == 0xFF)
                return new Version24(0, 0, 0); // not initialized.

            // The first three bytes go in order to the Version24 constructor; the fourth byte is
            // never read.
            return new Version24(_data[0], _data[1], _data[2]);
        }
    }
}
