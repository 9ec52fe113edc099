/*
 * Runs a device reset as an Operation over a Comm. StartOperation checks that the port is open and
 * begins sending the Reset command with its processing time. HandleResponse then ends the
 * operation when a reply arrives.
 */
using System;

namespace ZenraTo.Operations
{
    /// <summary>Represents an operation to cause the device to reset, which runs the bootloader.</summary>
    public class ResetDevice : Operation
    {
        /// <summary>Initializes a new instance of ResetDevice, which will operate on the specified Comm.</summary>
        public ResetDevice(Comm comm) : base(comm) { }

        protected override void StartOperation()
        {
            if (!Comm.IsOpen)
            {
                throw new InvalidOperationException("Device is not connected.");
            }

            this.BeginSendCommand(Command.Reset, CommandProcessingTime.Reset);
        }

        protected override bool HandleResponse(DeviceResponse response)
        {
            // A response that the base class handles is consumed there and not examined further.
            if (base.HandleResponse(response))
            {
                return true;
            }

            Command command = response.Command;
            switch (command)
            {
                case Command.Reset:
                    // A NACK to Reset ends the operation with a device-comm error that carries the
                    // device's error code; any other reply to Reset counts as success.
                    if (response.IsNack)
                    {
                        this.OperationFinished(OperationErrorType.DeviceComm, response.GetErrorCode());
                    }
                    else
                    {
                        this.OperationSuccess();
                    }
                    return true;

                // A response to any other command ends the operation as unexpected; every branch
                // returns true, so each response is reported as handled.
                default:
                    this.OperationFinishedUnexpectedResponseError(command);
                    return true;
            }
        }
    }
}
