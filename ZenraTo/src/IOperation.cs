using System;
using System.Diagnostics.CodeAnalysis;

namespace ZenraTo
{
    [SuppressMessage("Microsoft.Design", "CA1040:AvoidEmptyInterfaces")]
    public interface IOperation : IDisposable
    {
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames",
            MessageId = "bool")]
        bool IsActive { get; }
        /// <summary>
        /// Timeout and retry limits, presumably set before Start.
        /// </summary>
        int MinRxTimeout { get; set; }
        int MaxTxRetries { get; set; }
        int MaxRxRetries { get; set; }

        event EventHandler<OperationFinishedEventArgs> Finished;
        event EventHandler<OperationErrorEventArgs> Error;
        event EventHandler<OperationProgressUpdateEventArgs> ProgressUpdate;

        void Start();
        void Abort();
    }

    public enum OperationErrorType
    {
        ComPort, // error reported from Comm
        DeviceComm, // error establishing link to device
        ConnectionLost, // bad response, no response, etc.
        DeviceNotFound,
        Operation, // one of the Operation-derived classes has reported an error
    }
}
