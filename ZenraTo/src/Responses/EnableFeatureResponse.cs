/*
 * Wraps the reply to EnableFeature. The constructor requires that command code and marks an ACK
 * invalid unless it carries exactly one data byte, which GetEnabledFeature returns once the
 * response is confirmed to be a valid ACK.
 */
using System;

namespace ZenraTo.Responses
{
    class EnableFeatureResponse: DeviceResponse
    {
        public EnableFeatureResponse(DeviceResponse response)
            : base(response)
        {
            if (_command != (byte)Commands.Command.EnableFeature)
                throw new ArgumentException("Not a response to enable feature.");

            if (IsAck && _data.Length != 1)
                _isValid = false;
        }

        public byte GetEnabledFeature()
        {
            if (IsNack)
                throw new InvalidOperationException("Response in not an ACK.");
            if (IsInvalid)
                throw new InvalidOperationException("Response is not valid.");

            return _data[0];
        }
    }
}
