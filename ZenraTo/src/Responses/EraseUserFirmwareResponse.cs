/*
 * Wraps the reply to EraseUserFirmware. An ACK is valid only with no data, and any other command
 * code makes the constructor throw ArgumentException.
 */
using System;

namespace ZenraTo.Responses
{
    class EraseUserFirmwareResponse: DeviceResponse
    {
        public EraseUserFirmwareResponse(DeviceResponse response)
            : base(response)
        {
            if (_command != (byte)Commands.Command.EraseUserFirmware)
                throw new ArgumentException("Not a response to erase user firmware.");

            if (IsAck && _data.Length != 0)
                _isValid = false;
        }
    }
}
