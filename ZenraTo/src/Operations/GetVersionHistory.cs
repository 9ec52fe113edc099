using System;
using System.Collections.Generic;
using NLog;

namespace ZenraTo.Operations
{
  /// <summary>
  /// Operation that gets version history from device, including any firmware updates, reset and startup events.
  /// </summary>
  public class GetVersionHistory : Operation
  {
    /// <summary>
    /// Get version history from devie.
    /// </summary>
    /// <remarks>
    /// Valid after operation has successfully finished.
    /// </remarks>
    public VersionHistoryEntry[] VersionHistory { get; private set; }

    // Maximum number of version history entries requested per BootInfo command.
    private const int _chunkSize = 24;

    // List of downloaded VersionHistoryEntry objects.
    private List<VersionHistoryEntry> _versionHistoryList = new List<VersionHistoryEntry>();

    /// <summary>
    /// Creates operation.
    /// </summary>
    /// <param name="comm">Device communications interface</param>
    public GetVersionHistory(Comm comm)
      : base(comm)
    {
    }

    /// <summary>
    /// Operation start point.
    /// </summary>
    protected override void StartOperation()
    {
      if (!Comm.IsOpen)
      {
        throw new InvalidOperationException("Device is not connected.");
      }

      BeginSendCommand(new GetVersionHistoryCommand(0, _chunkSize));
    }

    /// <summary>
    /// Handle response from device.
    /// </summary>
    /// <param name="response">Response object</param>
    /// <returns>True if response was handled, otherwise false</returns>
    protected override bool HandleResponse(DeviceResponse response)
    {
      // Call base class first
      if (base.HandleResponse(response))
        return true;

      Command command = response.Command;
      if (command == Command.GetVersionHistory)
      {
        if (response.IsNack)
        {
          OperationFinished(
            OperationErrorType.Operation,
            response.GetErrorCode());
        }
        else
        {
          // Gather version history information in chunks until there is no more available.
          // Start indexes count back from the most recent entry (0), so the next chunk starts at
          // minus the number of entries already read.
          var versionHistoryChunk = response.GetVersionHistory();
          _versionHistoryList.AddRange(versionHistoryChunk);
          if (versionHistoryChunk.Length == _chunkSize)
          {
            SendCommand(new GetVersionHistoryCommand(
          (short)-_versionHistoryList.Count,
          _chunkSize));
            return false;
          }

          VersionHistory = _versionHistoryList.ToArray();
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
