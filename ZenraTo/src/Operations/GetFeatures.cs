using System;

namespace ZenraTo.Operations
{
    /// <summary>
    /// Operation that reads which features are enabled on the device.
    /// </summary>
    public class GetFeatures : Operation
    {
        /// <summary>
        /// Gets one flag per feature, true when the feature is enabled.
        /// </summary>
        /// <remarks>
        /// Valid after operation has successfully finished.
        /// </remarks>
        public bool[] Features { get; private set; }

        /// <summary>
        /// Creates operation.
        /// </summary>
        /// <param name="comm">Communications interface</param>
        public GetFeatures(Comm comm)
            : base(comm)
        {
        }

        protected override void StartOperation()
        {
            if (!Comm.IsOpen)
            {
                throw new InvalidOperationException("Device is not connected.");
            }

            BeginSendCommand(Command.GetFeatures, CommandProcessingTime.GetFeatures);
        }

        protected override bool HandleResponse(DeviceResponse response)
        {
            if (base.HandleResponse(response))
            {
                return true;
            }

            Command command = response.Command;
            if (command != Command.GetFeatures)
            {
                OperationFinishedUnexpectedResponseError(command);
            }
            else if (response.IsNack)
            {
                OperationFinished(OperationErrorType.Operation, response.GetErrorCode());
            }
            else
            {
                Features = response.GetFeatures();
                OperationSuccess();
            }

            return true;
        }
    }
}
