/*
 * Controls a device over a serial port, or over a stream supplied in its place, through blocking
 * calls. Each public request except a plain disconnect checks the state, records itself in
 * _currentOperation, resets _requestEnded, starts a first stage and waits in WaitForRequest.
 * Stages report back through operation_Finished, operation_Error and operation_ProgressUpdate.
 * These either chain the next stage or end the request: a connect is followed by an info read, and
 * an upload runs its firmware stages, with resets and reconnects after some errors, and then an
 * info read. Ending a request stores the exception the caller throws, releases the caller and
 * posts the matching event to EventReceiver's thread or to the thread pool. Port closing runs on
 * the pool and is tracked by _closingComPort, which the caller and the success, abort and error
 * events wait for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Cyreza.EllaNor;
using ZenraTo.Firmware;
using ZenraTo.Operations;

namespace ZenraTo
{
    public class ZenraTo : IDisposable
    {
        public static Version16 MaxSupportedVersion
        {
            get
            {
                return new Version16(2, 16);
            }
        }

        #region Public Properties

        public Control EventReceiver { get; set; }

        /// <summary>
        /// Needs both the flag set by a connect stage and an open port, so it turns false as soon
        /// as the port closes, even before the flag is cleared.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return _isConnected && _comm != null && _comm.IsOpen;
            }
        }

        /// <summary>
        /// Follows the stage held in _operation, which the chaining code keeps set between stages
        /// and clears only when a request ends.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return _operation != null && _operation.IsActive;
            }
        }

        /// <summary>
        /// Every public request except AbortCurrentOperation refuses to start unless this is true,
        /// and AbortCurrentOperation refuses unless it is false.
        /// </summary>
        public bool IsIdle
        {
            get
            {
                return !IsActive;
            }
        }

        /// <summary>
        /// Copied to _comm by Connect(), which throws if it is null, even when a stream replaces
        /// the port.
        /// </summary>
        public string ComPortName { get; set; }

        /// <summary>
        /// Must be above zero when Connect() runs; it is copied to _comm there.
        /// </summary>
        public int BaudRate { get; set; }

        /// <summary>
        /// Passed unchanged to every upload stage of a request; the constructor sets it to -1.
        /// </summary>
        public int ChunkSize { get; set; }

        /// <summary>
        /// Optional. When it is set and is not a hardware resetter, it must list at least one baud
        /// rate or Connect() throws. Reconnects during an upload never use it.
        /// </summary>
        public IDeviceResetter DeviceResetter { get; set; }

        /// <summary>
        /// Forwarded to _comm, so it reads and writes the link object's own value rather than a
        /// field here.
        /// </summary>
        public int MinTxTimeout
        {
            get
            {
                return _comm.MinTxTimeout;
            }
            set
            {
                _comm.MinTxTimeout = value;
            }
        }

        /// <summary>
        /// Receive timeout given by StartNewOperation to every stage that is not a connect stage.
        /// </summary>
        public int MinRxTimeout { get; set; }

        /// <summary>
        /// Receive timeout given to connect stages, both the first connect and the reconnects
        /// during an upload.
        /// </summary>
        public int MinRxTimeoutOnConnect { get; set; }

        /// <summary>
        /// Copied, like MaxRxRetries, into every stage by StartNewOperation.
        /// </summary>
        public int MaxTxRetries { get; set; }

        public int MaxRxRetries { get; set; }

        /// <summary>
        /// Handed only to the connect stage that Connect() starts; reconnects use the Connect
        /// constructor without it. The constructor does not set it, so it starts at 0.
        /// </summary>
        public int ConnectRetries { get; set; }

        /// <summary>The receive timeout of the connect stage: the same value as MinRxTimeoutOnConnect.</summary>
        public int ConnectTimeout
        {
            get { return MinRxTimeoutOnConnect; }
            set { MinRxTimeoutOnConnect = value; }
        }

        /// <summary>The connect retries after each device reset: the same value as ConnectRetries.</summary>
        public int ConnectResetRetries
        {
            get { return ConnectRetries; }
            set { ConnectRetries = value; }
        }

        /// <summary>The transmit retries of every stage, connect included: the same value as MaxTxRetries.</summary>
        public int ConnectTxRetries
        {
            get { return MaxTxRetries; }
            set { MaxTxRetries = value; }
        }

        /// <summary>The time to wait for the device after the last byte sent: the same value as MinRxTimeout.</summary>
        public int InterbyteTimeout
        {
            get { return MinRxTimeout; }
            set { MinRxTimeout = value; }
        }

        /// <summary>
        /// Forwarded to _comm in both directions, like MinTxTimeout.
        /// </summary>
        public CommRtsControl RtsControl
        {
            get
            {
                return _comm.RtsControl;
            }
            set
            {
                _comm.RtsControl = value;
            }
        }

        /// <summary>
        /// When true, a successful connect stage is followed by an info read in the same request,
        /// and Connect returns only after that read.
        /// </summary>
        public bool AutoUpdateDeviceInfo { get; set; }

        /// <summary>
        /// When true, Disconnect runs a reset stage before the port closes; when false, it closes
        /// the port and succeeds without any exchange with the device.
        /// </summary>
        public bool StartUserFwOnDisconnect { get; set; }

        #endregion

        #region Events

        /// <summary>
        /// Each of these is raised after the blocked caller has been released, on EventReceiver's
        /// thread when one is set and on a pool thread otherwise.
        /// </summary>
        public event EventHandler<DeviceOperationEventArgs> OperationSuccess;

        public event EventHandler<DeviceOperationEventArgs> OperationAborted;

        public event EventHandler<DeviceOperationErrorEventArgs> OperationError;

        public event EventHandler<OperationProgressUpdateEventArgs> ProgressUpdate;

        #endregion

        #region Ctors

        /// <summary>
        /// Events are marshalled to this control with BeginInvoke.
        /// </summary>
        public ZenraTo(Control eventReceiver)
            : this()
        {
            EventReceiver = eventReceiver;
        }

        /// <summary>
        /// Defaults: port COM1 at 38400 baud, receive timeouts of 30 for connect stages and 300 for
        /// the rest, one retry each way, an info read after connect and a reset on disconnect.
        /// </summary>
        public ZenraTo()
        {
            ComPortName = "COM1";
            BaudRate = 38400;
            ChunkSize = -1;
            MinRxTimeoutOnConnect = 30;
            MinRxTimeout = 300;
            MaxTxRetries = 1;
            MaxRxRetries = 1;
            AutoUpdateDeviceInfo = true;
            StartUserFwOnDisconnect = true;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Connects over a stream that replaces the serial port; its owner has opened it and set
        /// its speed, and closes it after Disconnect.
        /// </summary>
        public void Connect(Stream stream, IDeviceResetter deviceResetter)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            // Stays on _comm until Connect(string, int) sets it back to null, so a later plain
            // Connect() reuses it.
            _comm.Stream = stream;
            DeviceResetter = deviceResetter;

            Connect();
        }

        public void Connect(string comPortName, int baudRate, IDeviceResetter deviceResetter)
        {
            // The resetter is stored even if the connect then fails its checks.
            DeviceResetter = deviceResetter;

            Connect(comPortName, baudRate);
        }

        public void Connect(string comPortName, int baudRate)
        {
            // Port and speed are stored in the properties before any check, and any stream from
            // Connect(Stream, ...) is dropped, so the serial port is used.
            ComPortName = comPortName;
            BaudRate = baudRate;
            _comm.Stream = null;

            Connect();
        }

        public void Connect()
        {
            // The setting checks run before the disposed check, so a disposed instance with bad
            // settings throws InvalidOperationException first.
            if (ComPortName == null)
            {
                throw new InvalidOperationException("ComPortName is null.");
            }

            if (BaudRate <= 0)
            {
                throw new InvalidOperationException("BaudRate is out of range.");
            }

            // A hardware resetter is accepted as it is; any other kind must list baud rates.
            if (DeviceResetter != null)
            {
                if (!DeviceResetter.IsHardwareResetter)
                {
                    if (DeviceResetter.BaudRates == null || DeviceResetter.BaudRates.Count == 0)
                    {
                        throw new InvalidOperationException("DeviceResetter is invalid.");
                    }
                }
            }

            if (_disposed)
            {
                throw new ObjectDisposedException("Device");
            }

            // _comm.IsOpen is checked as well, so a port left open after the flag was cleared,
            // such as one whose close is still queued, also blocks a new connect.
            if (IsConnected || _comm.IsOpen)
            {
                throw new InvalidOperationException("Device is already connected.");
            }

            if (IsActive)
            {
                throw new InvalidOperationException("Device is not idle. Another operation is in progress.");
            }

            _comm.ComPortName = ComPortName;
            _comm.BaudRate = BaudRate;

            // Set before the stage starts, because the handlers route on it.
            _currentOperation = DeviceOperation.Connect;
            _requestEnded.Reset();

            // Cached device info is invalidated before the connect starts: the chained info read
            // may end before this thread goes on.
            _deviceInfo.InvalidateAll();

            // Connect reports 10% before its stage starts; operation_ProgressUpdate maps the
            // stage's own percent above that.
            CurrentOperationProgressUpdate(10);

            StartNewOperation(new Operations.Connect(_comm, DeviceResetter, ConnectRetries));

            // Returns after the connect stage and, with AutoUpdateDeviceInfo, after the info read;
            // a failure closes the port and is thrown here.
            WaitForRequest();
        }

        public void Disconnect()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("Device");
            }

            // Needs the flag and an open port, so a port that has already closed makes this throw
            // instead of resetting the device.
            if (!IsConnected)
            {
                throw new InvalidOperationException("Device is not connected.");
            }

            if (IsActive)
            {
                throw new InvalidOperationException("Device is not idle. Another operation is in progress.");
            }

            _currentOperation = DeviceOperation.Disconnect;
            _requestEnded.Reset();

            // Once the reset stage ends, operation_Finished or operation_Error closes the port,
            // whether the stage finished, was aborted or failed.
            if (StartUserFwOnDisconnect)
            {
                StartNewOperation(new ResetDevice(_comm));
            }
            else
            {
                // Without a reset the request ends here; WaitForRequest still waits for the queued
                // close, so the port is shut when Disconnect returns.
                _isConnected = false;

                CloseComPort();

                CurrentOperationSuccess();
            }

            WaitForRequest();
        }

        public void UpdateDeviceInfo()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("Device");
            }

            if (!IsConnected)
            {
                throw new InvalidOperationException("Device is not connected.");
            }

            if (IsActive)
            {
                throw new InvalidOperationException("Device is not idle. Another operation is in progress.");
            }

            _currentOperation = DeviceOperation.UpdateDeviceInfo;
            _requestEnded.Reset();

            // The stage works on a new DeviceInfo filled from the cache; operation_Finished copies
            // its values back into the cache only when the stage finishes.
            StartNewOperation(new Operations.UpdateDeviceInfo(_comm, GetDeviceInfo()));

            WaitForRequest();
        }

        public void UploadFirmware(FirmwareSet firmwareSet, int chunkSize)
        {
            // The value stays in ChunkSize, so later uploads that don't pass a chunk size also use
            // it.
            ChunkSize = chunkSize;

            UploadFirmware(firmwareSet);
        }

        public void UploadFirmware(FirmwareSet firmwareSet)
        {
            if (firmwareSet == null)
            {
                throw new ArgumentNullException("firmwareSet");
            }

            if (_disposed)
            {
                throw new ObjectDisposedException("Device");
            }

            if (!IsConnected)
            {
                throw new InvalidOperationException("Device is not connected.");
            }

            if (IsActive)
            {
                throw new InvalidOperationException("Device is not idle. Another operation is in progress.");
            }

            // The bootloader version must already have been read, by the info read after connect
            // or by UpdateDeviceInfo, because it selects the first firmware of the set.
            if (!_deviceInfo.BootloaderVersion.IsValid)
            {
                throw new InvalidOperationException("Bootloader version required.");
            }

            // A set with no firmware for this bootloader fails here, before any state is changed
            // or any stage is started.
            _firmware = firmwareSet.GetFirmware(_deviceInfo.BootloaderVersion.Value);
            if (_firmware == null)
            {
                throw new OperationErrorException("Invalid FirmwareSet for bootloader " + _deviceInfo.BootloaderVersion.Value + ".", ErrorCode.DevCheckBLVer);
            }

            // Kept so that the handlers can follow NextFirmwareIndex and ErrorFirmwareIndex into
            // the same set.
            _firmwareSet = firmwareSet;

            _currentOperation = DeviceOperation.UploadFirmware;
            _requestEnded.Reset();

            // The firmware state is unknown once an upload has started, so the cached values are
            // marked invalid (before the start: the chain may end before this thread goes on).
            _deviceInfo.ValidFirmwarePresent.IsValid = false;
            _deviceInfo.FwInfo.IsValid = false;

            // Only the first stage starts here; the handlers chain the later firmware stages and
            // the final info read, so this call returns after the whole chain.
            StartNewOperation(new Operations.UploadFirmware(_comm, _firmware.FirmwareStream, ChunkSize));

            WaitForRequest();
        }

        public void EraseFirmware()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("Device");
            }

            if (!IsConnected)
            {
                throw new InvalidOperationException("Device is not connected.");
            }

            if (IsActive)
            {
                throw new InvalidOperationException("Device is not idle. Another operation is in progress.");
            }

            _currentOperation = DeviceOperation.EraseFirmware;
            _requestEnded.Reset();

            // Marked invalid before the stage, as in UploadFirmware; the info read chained after
            // the erase fills them in again.
            _deviceInfo.ValidFirmwarePresent.IsValid = false;
            _deviceInfo.FwInfo.IsValid = false;

            // operation_Finished chains an info read after the erase, and success needs the device
            // to report that no valid firmware is present.
            StartNewOperation(new Operations.EraseFirmware(_comm));

            WaitForRequest();
        }

        public void EnableFeature(Int128 key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            if (_disposed)
            {
                throw new ObjectDisposedException("Device");
            }

            if (!IsConnected)
            {
                throw new InvalidOperationException("Device is not connected.");
            }

            if (IsActive)
            {
                throw new InvalidOperationException("Device is not idle. Another operation is in progress.");
            }

            _currentOperation = DeviceOperation.EnableFeature;
            _requestEnded.Reset();

            // The enabled feature reaches callers only through the OperationSuccess event args;
            // this method returns nothing.
            StartNewOperation(new Operations.EnableFeature(_comm, key));

            WaitForRequest();
        }

        public void GetFeatures()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("Device");
            }

            if (!IsConnected)
            {
                throw new InvalidOperationException("Device is not connected.");
            }

            if (IsActive)
            {
                throw new InvalidOperationException("Device is not idle. Another operation is in progress.");
            }

            _currentOperation = DeviceOperation.GetFeatures;
            _requestEnded.Reset();

            // The feature list reaches callers only as GetFeaturesSuccessEventArgs in
            // OperationSuccess.
            StartNewOperation(new Operations.GetFeatures(_comm));

            WaitForRequest();
        }

        public void GetVersionHistory()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("Device");
            }

            if (!IsConnected)
            {
                throw new InvalidOperationException("Device is not connected.");
            }

            if (IsActive)
            {
                throw new InvalidOperationException("Device is not idle. Another operation is in progress.");
            }

            _currentOperation = DeviceOperation.GetVersionHistory;
            _requestEnded.Reset();

            // The version history reaches callers only as GetVersionHistorySuccessEventArgs in
            // OperationSuccess.
            StartNewOperation(new Operations.GetVersionHistory(_comm));

            WaitForRequest();
        }

        public void AbortCurrentOperation()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("Device");
            }

            // IsConnected is still false while the first connect stage runs, so that stage can't
            // be aborted through this method.
            if (!IsConnected)
            {
                throw new InvalidOperationException("Device is not connected.");
            }

            if (IsIdle)
            {
                throw new InvalidOperationException("Device is not active. Nothing to abort.");
            }

            // Only asks the stage to stop and returns; when the stage then reports Finished with
            // Aborted set, the blocked caller throws an OperationErrorException.
            _operation.Abort();
        }

        public DeviceInfo GetDeviceInfo()
        {
            // Builds a new DeviceInfo and fills it from the cache with CopyTo; the info-read
            // stages are given such an object, not the cache itself.
            DeviceInfo deviceInfo = new DeviceInfo();
            _deviceInfo.CopyTo(deviceInfo);
            return deviceInfo;
        }

        public void SetDeviceInfoUpdateFlags(DeviceInfo deviceInfo)
        {
            // Writes into the cache through the argument's CopyUpdateFlagsTo with no state checks,
            // so it can be called while a request runs; a null argument throws
            // NullReferenceException.
            deviceInfo.CopyUpdateFlagsTo(_deviceInfo);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Protected and Private Members

        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Has the same shape as WaitCallback, so each On... method serves both BeginInvoke on the
        /// control and QueueUserWorkItem.
        /// </summary>
        protected delegate void EventDelegate(object state);

        /// <summary>
        /// The stage in progress, or the last finished stage while the next is being chained; null
        /// once a request ends. StartNewOperation treats a non-null value as a chained start.
        /// </summary>
        protected IOperation _operation = null;

        /// <summary>
        /// The public request that is running, or None when idle; the handlers route on it, because
        /// one request can run stages of several types.
        /// </summary>
        protected DeviceOperation _currentOperation = DeviceOperation.None;
        /// <summary>
        /// Set by a successful connect stage and cleared whenever the port is closed.
        /// </summary>
        protected bool _isConnected = false;

        /// <summary>
        /// The one link object used by every stage; Dispose sets it to null.
        /// </summary>
        protected Comm _comm = new Comm();
        /// <summary>
        /// Cached device information: info-read results are copied in here, and uploads and erases
        /// mark its firmware fields invalid while they run.
        /// </summary>
        protected DeviceInfo _deviceInfo = new DeviceInfo();

        protected FirmwareSet _firmwareSet = null;
        /// <summary>
        /// The firmware of the stage being uploaded, moved along the set by NextFirmwareIndex or
        /// ErrorFirmwareIndex.
        /// </summary>
        protected Firmware.Firmware _firmware = null;

        protected bool _disposed = false;

        /// <summary>
        /// Set while no port close is pending: CloseComPort resets it and the pool callback sets it
        /// after closing. It starts set.
        /// </summary>
        protected ManualResetEvent _closingComPort = new ManualResetEvent(true);

        /// <summary>
        /// Reset when a public operation starts its request, set when the request ends with the
        /// exception (if any) that the blocked caller then throws.
        /// </summary>
        protected ManualResetEvent _requestEnded = new ManualResetEvent(true);
        /// <summary>
        /// Null after success, otherwise the exception that WaitForRequest throws; it is written
        /// just before _requestEnded is set.
        /// </summary>
        protected Exception _requestException = null;

        /// <summary>
        /// Blocks the public operation until its request (all chained stages) has ended and the
        /// port is closed if it was closing; throws what the request ended with.
        /// </summary>
        protected void WaitForRequest()
        {
            _requestEnded.WaitOne();
            // Waiting for the close after the request ends means that a Disconnect, or a request
            // that lost the link, returns with the port already closed.
            _closingComPort.WaitOne();

            if (_requestException != null)
            {
                // Throws the stored object: a StreamException for link failures, otherwise an
                // OperationErrorException.
                throw _requestException;
            }
        }

        protected virtual void operation_Finished(object sender, OperationFinishedEventArgs e)
        {
            // A disconnect closes the port whether its reset finished or was aborted, so this runs
            // before the abort check.
            if (_currentOperation == DeviceOperation.Disconnect)
            {
                _isConnected = false;
                CloseComPort();
            }

            // An abort ends the whole request, even between chained stages.
            if (e.Aborted)
            {
                CurrentOperationAborted();
                return;
            }

            // Set when the finished stage is not one this request can chain; thrown after the
            // switch.
            bool internalError = false;
            switch (_currentOperation)
            {
                case DeviceOperation.Connect:
                    // After the connect stage the device is marked connected. With
                    // AutoUpdateDeviceInfo an info read is chained; the old stage is disposed but
                    // stays in _operation, so StartNewOperation treats the read as chained.
                    if (_operation is Operations.Connect)
                    {
                        _isConnected = true;
                        if (AutoUpdateDeviceInfo)
                        {
                            _operation.Dispose();

                            StartNewOperation(new Operations.UpdateDeviceInfo(_comm, GetDeviceInfo()));

                            // Reported as 40 once the read has started, the point where
                            // operation_ProgressUpdate's info-read range begins.
                            CurrentOperationProgressUpdate(40);
                        }
                        else
                        {
                            CurrentOperationSuccess();
                        }
                    }
                    else if (_operation is Operations.UpdateDeviceInfo)
                    {
                        ((Operations.UpdateDeviceInfo)_operation).DeviceInfo.CopyValuesTo(_deviceInfo);
                        // Success is signalled only after the read's values are in the cache, so a
                        // caller released by it sees them through GetDeviceInfo.
                        CurrentOperationSuccess();
                    }
                    else
                    {
                        internalError = true;
                    }
                    break;
                case DeviceOperation.Disconnect:
                    // A disconnect only ever runs a reset stage; the port is already closing from
                    // the check above.
                    if (_operation is ResetDevice)
                    {
                        CurrentOperationSuccess();
                    }
                    else
                    {
                        internalError = true;
                    }
                    break;
                case DeviceOperation.UpdateDeviceInfo:
                    if (_operation is Operations.UpdateDeviceInfo)
                    {
                        ((Operations.UpdateDeviceInfo)_operation).DeviceInfo.CopyValuesTo(_deviceInfo);
                        CurrentOperationSuccess();
                    }
                    else
                    {
                        internalError = true;
                    }
                    break;
                case DeviceOperation.UploadFirmware:
                    // In an upload, a reset stage only follows a DeviceComm error on a
                    // NormalFirmware with IgnoreErrors. After it, the link is dropped and rebuilt
                    // by Reconnect on the pool.
                    if (_operation is ResetDevice)
                    {
                        if (_firmware is NormalFirmware && ((NormalFirmware)_firmware).IgnoreErrors)
                        {
                            _operation.Dispose();

                            _isConnected = false;

                            CloseComPort();

                            // Reconnect waits for the queued close, pauses 300 ms and starts a
                            // connect stage, whose Finished lands in the next branch.
                            Reconnect();
                        }
                        else
                        {
                            internalError = true;
                        }
                    }
                    else if (_operation is Operations.UploadFirmware || _operation is Operations.Connect)
                    {
                        // Both an upload stage and a reconnect move the chain forward, so after a
                        // reconnect the upload goes on with the next firmware, not the one that
                        // failed.
                        _operation.Dispose();

                        // A reconnect is expected only for a NormalFirmware with IgnoreErrors; in
                        // any other case it is an internal error.
                        if (_operation is Operations.Connect)
                        {
                            if (_firmware is NormalFirmware && ((NormalFirmware)_firmware).IgnoreErrors)
                            {
                                _isConnected = true;
                            }
                            else
                            {
                                internalError = true;
                                break;
                            }
                        }

                        // A negative NextFirmwareIndex ends the chain. Only a NormalFirmware
                        // without IgnoreErrors may end it, and it gets a final info read of the
                        // two firmware fields; any other last stage is reported as a corrupted
                        // file.
                        if (_firmware.NextFirmwareIndex < 0)
                        {
                            if (_firmware is NormalFirmware && !((NormalFirmware)_firmware).IgnoreErrors)
                            {
                                // A copy with every update flag off except ValidFirmwarePresent
                                // and FwInfo, so only those two are marked for the read.
                                DeviceInfo newDeviceInfo = GetDeviceInfo();
                                newDeviceInfo.SetAllToUpdate(false);
                                newDeviceInfo.ValidFirmwarePresent.ToUpdate = true;
                                newDeviceInfo.FwInfo.ToUpdate = true;
                                StartNewOperation(new Operations.UpdateDeviceInfo(_comm, newDeviceInfo));
                            }
                            else
                            {
                                CurrentOperationError(OperationErrorType.Operation, "Firmware file may be corrupted.");
                            }
                        }
                        else
                        {
                            // For example, if the first firmware has NextFirmwareIndex 1 and the
                            // firmware at index 1 has -1, the request runs stage 0, then stage 1,
                            // then the info read.
                            _firmware = _firmwareSet.GetFirmware(_firmware.NextFirmwareIndex);
                            if (_firmware != null)
                            {
                                StartNewOperation(new Operations.UploadFirmware(_comm, _firmware.FirmwareStream, ChunkSize));
                            }
                            else
                            {
                                CurrentOperationError(OperationErrorType.Operation, "Firmware file may be corrupted.");
                            }
                        }
                    }
                    else if (_operation is Operations.UpdateDeviceInfo)
                    {
                        // Only the two firmware fields are taken from the read; the rest of the
                        // cache keeps its values.
                        DeviceInfo newDeviceInfo = ((Operations.UpdateDeviceInfo)_operation).DeviceInfo;
                        _deviceInfo.ValidFirmwarePresent = newDeviceInfo.ValidFirmwarePresent;
                        _deviceInfo.FwInfo = newDeviceInfo.FwInfo;

                        // Success needs the device to report valid firmware; an unknown value
                        // counts as a failure.
                        if (_deviceInfo.ValidFirmwarePresent.IsValid && _deviceInfo.ValidFirmwarePresent.Value)
                        {
                            CurrentOperationSuccess();
                        }
                        else
                        {
                            CurrentOperationError(OperationErrorType.Operation, "Firmware upload was successful. However, device is reporting that user firmware is not valid.");
                        }
                    }
                    else
                    {
                        internalError = true;
                    }
                    break;
                case DeviceOperation.EraseFirmware:
                    if (_operation is Operations.EraseFirmware)
                    {
                        // After the erase, an info read of just the two firmware fields checks the
                        // result.
                        _operation.Dispose();
                        
                        DeviceInfo newDeviceInfo = GetDeviceInfo();
                        newDeviceInfo.SetAllToUpdate(false);
                        newDeviceInfo.ValidFirmwarePresent.ToUpdate = true;
                        newDeviceInfo.FwInfo.ToUpdate = true;
                        StartNewOperation(new Operations.UpdateDeviceInfo(_comm, newDeviceInfo));
                    }
                    else if (_operation is Operations.UpdateDeviceInfo)
                    {
                        DeviceInfo newDeviceInfo = ((Operations.UpdateDeviceInfo)_operation).DeviceInfo;
                        _deviceInfo.ValidFirmwarePresent = newDeviceInfo.ValidFirmwarePresent;
                        _deviceInfo.FwInfo = newDeviceInfo.FwInfo;

                        // Success needs the value to be known and false; firmware reported as
                        // still valid, or not reported at all, is an error.
                        if (_deviceInfo.ValidFirmwarePresent.IsValid && !_deviceInfo.ValidFirmwarePresent.Value)
                        {
                            CurrentOperationSuccess();
                        }
                        else
                        {
                            CurrentOperationError(OperationErrorType.Operation, "Firmware was successfuly erased. However, device is reporting that user firmware is still valid.");
                        }
                    }
                    else
                    {
                        internalError = true;
                    }
                    break;
                case DeviceOperation.EnableFeature:
                    if (_operation is Operations.EnableFeature)
                    {
                        Operations.EnableFeature opObj = (Operations.EnableFeature)_operation;
                        // EnableFeature, GetFeatures and GetVersionHistory each hand their stage's
                        // result to the success event args.
                        CurrentOperationSuccess(new EnableFeatureSuccessEventArgs(opObj.EnabledFeature));
                    }
                    else
                    {
                        internalError = true;
                    }
                    break;
                case DeviceOperation.GetFeatures:
                    if (_operation is Operations.GetFeatures)
                    {
                        Operations.GetFeatures opObj = (Operations.GetFeatures)_operation;
                        CurrentOperationSuccess(new GetFeaturesSuccessEventArgs(opObj.Features));
                    }
                    else
                    {
                        internalError = true;
                    }
                    break;
                case DeviceOperation.GetVersionHistory:
                    if (_operation is Operations.GetVersionHistory)
                    {
                        Operations.GetVersionHistory opObj = (Operations.GetVersionHistory)_operation;
                        CurrentOperationSuccess(new GetVersionHistorySuccessEventArgs(opObj.VersionHistory));
                    }
                    else
                    {
                        internalError = true;
                    }
                    break;
            }

            if (internalError)
            {
                // Thrown from this handler, on the thread that raised Finished.
                throw new InvalidOperationException("Internal " + GetType().ToString() + " error. Invalid Operation object for " + _currentOperation.GetType().ToString() + "." + _currentOperation.ToString() + ".");
            }
        }

        protected virtual void operation_Error(object sender, OperationErrorEventArgs e)
        {
            switch (_currentOperation)
            {
                // A failed connect or disconnect always leaves the port closed and the device
                // marked disconnected.
                case DeviceOperation.Connect:
                case DeviceOperation.Disconnect:
                    _isConnected = false;
                    CloseComPort();
                    CurrentOperationError(e.ErrorType, e.ErrorCode, e.Message);
                    break;
                case DeviceOperation.UpdateDeviceInfo:
                case DeviceOperation.InitializeDevice:
                case DeviceOperation.InvalidateInit:
                case DeviceOperation.Unlock:
                case DeviceOperation.Lock:
                case DeviceOperation.EnableFeature:
                case DeviceOperation.GetFeatures:
                case DeviceOperation.GetVersionHistory:
                case DeviceOperation.UploadFirmware:
                case DeviceOperation.EraseFirmware:
                    // Errors from a connect or reset stage, and port or lost-connection errors,
                    // leave the link unusable, so the port is closed and the device is marked
                    // disconnected.
                    if (_operation is Operations.Connect || _operation is Operations.ResetDevice || e.ErrorType == OperationErrorType.ComPort || e.ErrorType == OperationErrorType.ConnectionLost)
                    {
                        _isConnected = false;
                        CloseComPort();
                    }

                    // Upload requests try to recover; every other request here ends with the
                    // stage's error.
                    if (_currentOperation == DeviceOperation.UploadFirmware)
                    {
                        if (_operation is Operations.Connect)
                        {
                            // A failed reconnect ends the upload; the prefix tells it apart from
                            // the error of a first connect.
                            CurrentOperationError(e.ErrorType, e.ErrorCode, "Reconnect error: " + e.Message);
                        }
                        else if (_operation is ResetDevice)
                        {
                            // A failed reset still leads to a reconnect; the check above has
                            // already closed the port, because the stage is a reset.
                            _operation.Dispose();

                            Reconnect();
                        }
                        else if (_operation is Operations.UploadFirmware)
                        {
                            // The failed upload stage is disposed but stays in _operation, so any
                            // next stage counts as chained.
                            _operation.Dispose();

                            if (_firmware is NormalFirmware && ((NormalFirmware)_firmware).IgnoreErrors)
                            {
                                // Still connected means the error left the link up. A DeviceComm
                                // error resets the device, which operation_Finished follows with a
                                // reconnect; a Sequence error skips to the next firmware; any
                                // other error ends the request.
                                if (_isConnected)
                                {
                                    if (e.ErrorType == OperationErrorType.DeviceComm)
                                    {
                                        StartNewOperation(new ResetDevice(_comm));
                                    }
                                    else if (e.ErrorCode == ErrorCode.Sequence)
                                    {
                                        _firmware = _firmwareSet.GetFirmware(_firmware.NextFirmwareIndex);
                                        if (_firmware != null)
                                        {
                                            StartNewOperation(new Operations.UploadFirmware(_comm, _firmware.FirmwareStream, ChunkSize));
                                        }
                                        else
                                        {
                                            CurrentOperationError(OperationErrorType.Operation, e.ErrorCode, "Firmware file may be corrupted.");
                                        }
                                    }
                                    else
                                    {
                                        CurrentOperationError(e.ErrorType, e.ErrorCode, e.Message);
                                    }
                                }
                                else
                                {
                                    // The link was lost and the port is already closing, so the
                                    // request reconnects and then goes on with the next firmware.
                                    Reconnect();
                                }
                            }
                            else if (_firmware is VerificationFirmware && e.ErrorCode == ErrorCode.Verification)
                            {
                                // A failed verification jumps to the firmware at
                                // ErrorFirmwareIndex instead of ending the request.
                                _firmware = _firmwareSet.GetFirmware(((VerificationFirmware)_firmware).ErrorFirmwareIndex);
                                if (_firmware != null)
                                {
                                    StartNewOperation(new Operations.UploadFirmware(_comm, _firmware.FirmwareStream, ChunkSize));
                                }
                                else
                                {
                                    CurrentOperationError(OperationErrorType.Operation, e.ErrorCode, "Firmware file may be corrupted.");
                                }
                            }
                            else
                            {
                                CurrentOperationError(e.ErrorType, e.ErrorCode, e.Message);
                            }
                        }
                        else if (!(_operation is Operations.UpdateDeviceInfo))
                        {
                            throw new InvalidOperationException("Internal " + GetType().ToString() + " error. Invalid Operation object for " + _currentOperation.GetType().ToString() + "." + _currentOperation.ToString() + ".");
                        }
                        else
                        {
                            CurrentOperationError(e.ErrorType, e.ErrorCode, e.Message);
                        }
                    }
                    else
                    {
                        CurrentOperationError(e.ErrorType, e.ErrorCode, e.Message);
                    }
                    break;
                default:
                    // Any request with no case above, None included, simply ends with the error.
                    CurrentOperationError(e.ErrorType, e.ErrorCode, e.Message);
                    break;
            }
        }

        private void operation_ProgressUpdate(object sender, OperationProgressUpdateEventArgs e)
        {
            int progress;
            switch (_currentOperation)
            {
                // Maps the stage's own 0 to 100 percent into the request's range, so progress
                // keeps rising across chained stages. With AutoUpdateDeviceInfo, the connect stage
                // at 50% gives 15 + 10 = 25, and the info read at 50% gives 30 + 40 = 70; without
                // it, the connect stage spans 10 to 100.
                case DeviceOperation.Connect:
                    if (_operation is Operations.Connect)
                    {
                        if (AutoUpdateDeviceInfo)
                        {
                            progress = (int)(e.ProgressPercent * 0.3) + 10;
                        }
                        else
                        {
                            progress = (int)(e.ProgressPercent * 0.9) + 10;
                        }
                    }
                    else
                    {
                        progress = (int)(e.ProgressPercent * 0.6) + 40;
                    }
                    break;
                case DeviceOperation.InitializeDevice:
                    // Maps into 50 to 100.
                    progress = (int)(e.ProgressPercent * 0.5) + 50;
                    break;
                case DeviceOperation.UploadFirmware:
                    // Every stage of an upload request, the reset, reconnect and final info read
                    // included, is mapped with the current firmware's length.
                    double totalLen = _firmwareSet.GetMaxRemainingFirmwareLength(_firmwareSet.GetFirmware(_deviceInfo.BootloaderVersion.Value));
                    double remainingLen = _firmwareSet.GetMaxRemainingFirmwareLength(_firmware);
                    double len = _firmware.FirmwareStream.Length;
                    // Upload progress is split across the chained stages by remaining length.
                    // totalLen is the longest remaining chain from the first stage, and
                    // remainingLen is the longest remaining chain from the current stage, so the
                    // first term is the share already done. len / totalLen scales this stage's
                    // own percent to its share of the whole. For example, with totalLen 1000,
                    // remainingLen 600 and len 200, 50% of this stage gives 40 + 10 = 50, and the
                    // last stage at 100% gives 100.
                    progress = (int)(((totalLen - remainingLen) * 100 + len * e.ProgressPercent) / totalLen);
                    break;
                default:
                    // Other requests pass the stage's percent through unchanged.
                    progress = e.ProgressPercent;
                    break;
            }

            CurrentOperationProgressUpdate(progress);
        }

        protected void CloseComPort()
        {
            // Resetting first makes WaitForRequest, the ending events, Reconnect and Dispose wait
            // until the port is shut; this method itself returns at once.
            _closingComPort.Reset();
            ThreadPool.QueueUserWorkItem(CloseComPortThreadPoolCallback);
        }

        protected void CloseComPortThreadPoolCallback(object state)
        {
            // A port that is already closed is left alone; the event is set either way, which
            // releases every waiter.
            if (_comm.IsOpen)
            {
                _comm.ClosePort();
            }
            _closingComPort.Set();
        }

        protected void Reconnect()
        {
            // Queued rather than run inline, because the callback blocks on the pending close and
            // then sleeps.
            ThreadPool.QueueUserWorkItem(ReconnectThreadPoolCallback);
        }

        protected void ReconnectThreadPoolCallback(object state)
        {
            // The close queued just before must finish before the port is opened again; the 300 ms
            // pause comes after it.
            _closingComPort.WaitOne();
            Thread.Sleep(300);
            // _operation still holds the disposed previous stage, so a Start failure here becomes
            // the request's error.
            StartNewOperation(new Operations.Connect(_comm, null)); // No device resetter during reconnect.
        }

        protected void CurrentOperationSuccess()
        {
            CurrentOperationSuccess(new DeviceOperationEventArgs(_currentOperation));
        }

        protected void CurrentOperationSuccess(DeviceOperationEventArgs eventArgs)
        {
            // _operation is null when Disconnect ends without a reset stage.
            if (_operation != null)
            {
                _operation.Dispose();
                _operation = null;
            }
            _currentOperation = DeviceOperation.None;
            _requestException = null;
            // The caller is released before the event is posted, so the blocked method may return
            // before the OperationSuccess handlers run.
            _requestEnded.Set();

            if (OperationSuccess != null)
            {
                // With a control set, BeginInvoke queues the handler to its thread; otherwise a
                // pool thread runs it.
                if (EventReceiver != null)
                {
                    EventReceiver.BeginInvoke(new EventDelegate(OnOperationSuccess), new object[] { eventArgs });
                }
                else
                {
                    ThreadPool.QueueUserWorkItem(new WaitCallback(OnOperationSuccess), eventArgs);
                }
            }
        }

        protected void OnOperationSuccess(object state)
        {
            // The delegate is read once, so the null check and the call use the same handlers.
            EventHandler<DeviceOperationEventArgs> tempEvent = OperationSuccess;
            DeviceOperationEventArgs eventArgs = (DeviceOperationEventArgs)state;

            // Handlers run only after any pending close, so a request that closed the port shows
            // it closed to them.
            _closingComPort.WaitOne();

            if (tempEvent != null)
            {
                tempEvent(this, eventArgs);
            }
        }

        protected void CurrentOperationAborted()
        {
            _operation.Dispose();
            _operation = null;

            DeviceOperation operation = _currentOperation;
            _currentOperation = DeviceOperation.None;
            // The caller throws this, for example "UploadFirmware aborted.", named from the
            // request saved above.
            _requestException = new OperationErrorException(operation + " aborted.");
            _requestEnded.Set();

            if (OperationAborted != null)
            {
                object eventArgs = new DeviceOperationEventArgs(operation);

                if (EventReceiver != null)
                {
                    EventReceiver.BeginInvoke(new EventDelegate(OnOperationAborted), new object[] { eventArgs });
                }
                else
                {
                    ThreadPool.QueueUserWorkItem(new WaitCallback(OnOperationAborted), eventArgs);
                }
            }
        }

        protected void OnOperationAborted(object state)
        {
            EventHandler<DeviceOperationEventArgs> tempEvent = OperationAborted;
            DeviceOperationEventArgs eventArgs = (DeviceOperationEventArgs)state;

            _closingComPort.WaitOne();

            if (tempEvent != null)
            {
                tempEvent(this, eventArgs);
            }
        }

        protected void CurrentOperationError(OperationErrorType error, string message)
        {
            // ErrorCode.None is used for errors that carry no device code.
            CurrentOperationError(error, ErrorCode.None, message);
        }

        protected void CurrentOperationError(OperationErrorType error, ErrorCode errorCode, string message)
        {
            _operation.Dispose();
            _operation = null;

            DeviceOperation operation = _currentOperation;
            _currentOperation = DeviceOperation.None;
            // A failed link or a device that does not answer is a stream error; the rest carry the
            // device's error code.
            if (error == OperationErrorType.ComPort || error == OperationErrorType.ConnectionLost || error == OperationErrorType.DeviceNotFound)
            {
                _requestException = new StreamException(message);
            }
            else
            {
                _requestException = new OperationErrorException(message, errorCode);
            }
            _requestEnded.Set();

            if (OperationError != null)
            {
                // The event args keep the original type and code, even when the thrown exception
                // is a StreamException.
                object eventArgs = new DeviceOperationErrorEventArgs(operation, error, errorCode, message);

                if (EventReceiver != null)
                {
                    EventReceiver.BeginInvoke(new EventDelegate(OnOperationError), new object[] { eventArgs });
                }
                else
                {
                    ThreadPool.QueueUserWorkItem(new WaitCallback(OnOperationError), eventArgs);
                }
            }
        }

        protected void OnOperationError(object state)
        {
            EventHandler<DeviceOperationErrorEventArgs> tempEvent = OperationError;
            DeviceOperationErrorEventArgs eventArgs = (DeviceOperationErrorEventArgs)state;

            _closingComPort.WaitOne();

            if (tempEvent != null)
            {
                tempEvent(this, eventArgs);
            }
        }

        protected void CurrentOperationProgressUpdate(int progress)
        {
            // Nothing is built or posted when nobody subscribes.
            if (ProgressUpdate != null)
            {
                object eventArgs = new OperationProgressUpdateEventArgs(progress);

                if (EventReceiver != null)
                {
                    EventReceiver.BeginInvoke(new EventDelegate(OnProgressUpdate), new object[] { eventArgs });
                }
                else
                {
                    ThreadPool.QueueUserWorkItem(new WaitCallback(OnProgressUpdate), eventArgs);
                }
            }
        }

        protected void OnProgressUpdate(object state)
        {
            // Unlike the other dispatchers, this one does not wait for a pending close, so
            // progress may be shown before the port is shut.
            EventHandler<OperationProgressUpdateEventArgs> tempEvent = ProgressUpdate;
            OperationProgressUpdateEventArgs eventArgs = (OperationProgressUpdateEventArgs)state;

            if (tempEvent != null)
            {
                tempEvent(this, eventArgs);
            }
        }

        /// <summary>
        /// Wires the handlers and timeouts, then starts the stage. Connect stages use the shorter
        /// MinRxTimeoutOnConnect. If the first stage's Start throws, the stage is disposed and
        /// cleared so the instance returns to idle before the exception propagates. A chained
        /// stage starts on the engine's thread, where nobody would catch it: its request ends
        /// with the error instead (a link failure as ComPort), and the blocked caller throws it.
        /// </summary>
        protected void StartNewOperation(IOperation op)
        {
            // Only a chained stage finds the stage before it still set.
            bool chained = _operation != null;

            // Every stage of a request is wired to the same three handlers, which route by
            // _currentOperation and the stage's type.
            op.Finished += new EventHandler<OperationFinishedEventArgs>(operation_Finished);
            op.Error += new EventHandler<OperationErrorEventArgs>(operation_Error);
            op.ProgressUpdate += new EventHandler<OperationProgressUpdateEventArgs>(operation_ProgressUpdate);

            if (op is Operations.Connect)
            {
                // With the constructor defaults, a connect stage gets 30 and any other stage gets
                // 300.
                op.MinRxTimeout = MinRxTimeoutOnConnect;
            }
            else
            {
                op.MinRxTimeout = MinRxTimeout;
            }
            op.MaxTxRetries = MaxTxRetries;
            op.MaxRxRetries = MaxRxRetries;

            // Stored before Start, so handlers raised during Start find the new stage in
            // _operation.
            _operation = op;
            try
            {
                _operation.Start();
            }
            catch (Exception ex)
            {
                _logger.DebugException("Exception", ex);
                if (chained)
                {
                    // The type follows the port: a closed port gives ComPort, which
                    // CurrentOperationError turns into a StreamException.
                    CurrentOperationError(_comm.IsOpen ? OperationErrorType.Operation : OperationErrorType.ComPort, ex.Message);
                    return;
                }
                _operation.Dispose();
                _operation = null;
                throw;
            }
        }

        protected void Dispose(bool disposing)
        {
            // Runs once; later calls do nothing.
            if (!_disposed)
            {
                if (disposing)
                {
                    // A port close still queued on the pool would use _comm and the event after
                    // this.
                    _closingComPort.WaitOne();
                    _comm.Dispose();
                    _comm = null;

                    if (_operation != null)
                    {
                        // A stage still held is disposed after the link it uses.
                        _operation.Dispose();
                        _operation = null;
                    }

                    _closingComPort.Close();
                }

                // Public requests check this flag and throw ObjectDisposedException from then on.
                _disposed = true;
            }
        }

        #endregion
    }
}
