/*
 * An operation that sends the erase-user-firmware command and finishes on the reply. An ack counts
 * as success, a nack finishes with the device's error code, and any other command is an
 * unexpected-response error.
 */
using System;

namespace ZenraTo.Operations
{
    public class EraseFirmware : Operation
    {
        public EraseFirmware(Comm comm) : base(comm)
        {
        }

        protected override void StartOperation()
        {
            if (!Comm.IsOpen)
            {
                throw new InvalidOperationException("Device is not connected.");
            }

            BeginSendCommand(Command.EraseUserFirmware, CommandProcessingTime.EraseUserFirmware);
        }

        protected override bool HandleResponse(DeviceResponse response)
        {
            // When the base handler returns true, the response is not examined here.
            if (base.HandleResponse(response))
            {
                return true;
            }

            Command command = response.Command;
            if (command != Command.EraseUserFirmware)
            {
                OperationFinishedUnexpectedResponseError(command);
                return true;
            }

            if (response.IsNack)
            {
                OperationFinished(OperationErrorType.Operation, response.GetErrorCode());
                return true;
            }

            OperationSuccess();
            return true;
        }
    }
}
