/*
 * Accepts only responses to Connect, and treats an ack as invalid if it carries any payload bytes.
 */
using System;

namespace ZenraTo.Responses
{
    class ConnectResponse : DeviceResponse
    {
        public ConnectResponse(DeviceResponse response) : base(response)
        {
            if (_command != Commands.CommandId.Connect) { throw new ArgumentException("Not a response to connect."); }
            if (IsAck) { if (_data.Length != 0) { _isValid = false; } }
        }
    }
}
