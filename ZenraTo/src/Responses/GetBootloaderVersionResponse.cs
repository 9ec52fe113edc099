/*
 * Wraps the reply to command 0x06, whose two data bytes are read into a Version16. The length
 * check is not limited to ACKs, so a NACK, which carries one byte, is marked invalid and
 * GetVersion then reports it as not valid.
 */
using System;

namespace ZenraTo.Responses
{
    class GetBootloaderVersionResponse: DeviceResponse
    {
        public GetBootloaderVersionResponse(DeviceResponse response)
            : base(response)
        {
            if (_command != 0x06)
                throw new ArgumentException("Not a response to get bootloader version command.");

            if (_data.Length != 2)
                _isValid = false;
        }

        public EllaNor.Version16 GetVersion()
        {
            if (IsNack)
                throw new InvalidOperationException("Response in not an ACK.");
            if (IsInvalid)
                throw new InvalidOperationException("Response is not valid.");
            return new EllaNor.Version16(_data[0], _data[1]);
        }
    }
}
