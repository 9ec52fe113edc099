using System;

namespace ZenraTo
{
    /// <summary>Represents parameters indicating the primary or sub-operation a device is performing.</summary>
    public class DeviceOperationEventArgs : EventArgs
    {
        /// <summary>Initializes a new instance of DeviceOperationEventArgs with the specified operation.</summary>
        public DeviceOperationEventArgs(DeviceOperation operation)
        {
            this.Operation = operation;
        }

        /// <summary>Gets the operation associated with the event.</summary>
        public DeviceOperation Operation { get; private set; }
    }

    /// <summary>Represents parameters for the OperationSuccess event of an Operation.</summary>
    public class EnableFeatureSuccessEventArgs : DeviceOperationEventArgs
    {
        /// <summary>Initializes a new instance of EnableFeatureSuccessEventArgs, specifying the enabled feature.</summary>
        public EnableFeatureSuccessEventArgs(int? enabledFeature)
            : base(DeviceOperation.EnableFeature)
        {
            // Null means no feature could be enabled because all were already enabled.
            this.EnabledFeature = enabledFeature;
        }

        /// <summary>Gets the enabled feature.</summary>
        /// <remarks>If null, no feature could be enabled (all were already enabled)</remarks>
        public int? EnabledFeature { get; private set; }

    }

    /// <summary>Represents parameters for the OperationSuccess event of an Operation.</summary>
    public class GetFeaturesSuccessEventArgs : DeviceOperationEventArgs
    {
        /// <summary>Initializes a new instance of GetFeaturesSuccessEventArgs, specifying the enabled features.</summary>
        public GetFeaturesSuccessEventArgs(bool[] features)
            : base(DeviceOperation.GetFeatures)
        {
            // The array is kept as passed, so later changes by the caller are visible here.
            this.Features = features;
        }

        /// <summary>Gets an array of booleans indicating which features are enabled.</summary>
        public bool[] Features { get; private set; }
    }

    /// <summary>Represents parameters for the OperationSuccess event of an Operation.</summary>
    public class GetVersionHistorySuccessEventArgs : DeviceOperationEventArgs
    {
        /// <summary>Initializes a new instance of GetVersionHistorySuccessEventArgs, specifying the version history.</summary>
        public GetVersionHistorySuccessEventArgs(VersionHistoryEntry[] versionHistory)
            : base(DeviceOperation.GetVersionHistory)
        {
            // Entries may have a null Version when the device recorded none.
            this.VersionHistory = versionHistory;
        }

        /// <summary>Gets an array containing the version history.</summary>
        public VersionHistoryEntry[] VersionHistory { get; private set; }
    }

    /// <summary>Represents parameters for the OperationError event of an Operation.</summary>
    public class DeviceOperationErrorEventArgs : DeviceOperationEventArgs
    {
        /// <summary>Initializes a new instance of DeviceOperationErrorEventArgs.</summary>
        public DeviceOperationErrorEventArgs(DeviceOperation operation, OperationErrorType error, ErrorCode errorCode, string message)
            : base(operation)
        {
            this.ErrorType = error;
            // ErrorCode holds the device's own code and is meaningful only when the device
            // supplied one.
            this.ErrorCode = errorCode;
            this.Message = message;
        }

        /// <summary>Gets the OperationType associated with the error.</summary>
        public OperationErrorType ErrorType { get; private set; }

        /// <summary>Gets the error provided by the device, if available.</summary>
        public ErrorCode ErrorCode { get; private set; }

        /// <summary>Gets the error or warning message.</summary>
        public string Message { get; private set; }
    }

    /// <summary>Represents parameters for the ProgressUpdate event of an Operation.</summary>
    public class DeviceProgressUpdateEventArgs : DeviceOperationEventArgs
    {
        /// <summary>Initializes a new instance of DeviceProgressUpdateEventArgs.</summary>
        public DeviceProgressUpdateEventArgs(DeviceOperation operation, int progress) : base(operation)
        {
            // The value is stored as given; no range check keeps it within 0 to 100.
            this.ProgressPercent = progress;
        }

        /// <summary>Gets the percentage of progress completed towards completing the operation.</summary>
        public int ProgressPercent { get; private set; }
    }
}
