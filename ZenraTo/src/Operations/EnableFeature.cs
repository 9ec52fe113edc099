using System;
using NLog;
using Cyreza.EllaNor;

namespace ZenraTo.Operations
{
  /// <summary>
  /// Operation that enables a feature using a key.
  /// </summary>
  public class EnableFeature : Operation
  {
    /// <summary>
    /// Get or set the key (128-bit integer) to enable the feature.
    /// </summary>
    public Int128 Key { get; set; }

    /// <summary>
    /// Get the enabled feature number.
    /// </summary>
    /// <remarks>
    /// Valid after operation has successfully finished.
    /// </remarks>
    public int? EnabledFeature { get; private set; }

    /// <summary>
    /// Creates operation.
    /// Key must be set before Start() is called.
    /// </summary>
    /// <param name="comm">Communications interface</param>
    public EnableFeature(Comm comm)
      : base(comm)
    {
    }

    /// <summary>
    /// Creates operation with key.
    /// </summary>
    /// <param name="comm">Communications interface</param>
    /// <param name="key">Key to enable feature</param>
    public EnableFeature(Comm comm, Int128 key)
      : base(comm)
    {
      Key = key;
    }

    protected override void StartOperation()
    {
      if (!Comm.IsOpen)
      {
        throw new InvalidOperationException("Device is not connected.");
      }

      if ((Key == null) || !Key.IsValid)
      {
        throw new InvalidOperationException("Key is not valid.");
      }

      BeginSendCommand(new EnableFeatureCommand(Key));
    }

    protected override bool HandleResponse(DeviceResponse response)
    {
      // Call base class first
      if (base.HandleResponse(response))
        return true;

      Command command = response.Command;
      if (command == Command.EnableFeature)
      {
        if (response.IsNack)
        {
          OperationFinished(
            OperationErrorType.Operation,
            response.GetErrorCode());
        }
        else
        {
          byte uiFeatureEnabled = response.GetEnabledFeature();
          EnabledFeature = (uiFeatureEnabled == 0xFF) ? (int?)null : uiFeatureEnabled;
          OperationSuccess();
        }
      }
      else
      {
        OperationFinishedUnexpectedResponseError(command);
      }

      return true;
    }
  }
}
