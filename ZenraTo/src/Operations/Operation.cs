using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using NLog;

namespace ZenraTo.Operations
{
    /// <summary>
    /// Base of every device operation: sends commands through a Comm, waits for the responses with
    /// a timeout, resends on transmit and receive errors, and finishes with success, an error or an
    /// abort. Finished, Error and ProgressUpdate are raised with IsActive already false.
    /// </summary>
    public abstract class Operation : IOperation
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Guards the state below; responses, comm errors and timeouts arrive on different threads.
        /// </summary>
        private readonly object _syncRoot = new object();
        private TimeoutTimer _timeoutTimer;
        private int _timeoutDue;
        private DeviceCommand _lastCommand;
        /// <summary>The commands this stage has sent whose answer has not come yet.</summary>
        private readonly HashSet<Command> _awaitedAnswers = new HashSet<Command>();
        private int _processingTime;
        private bool _disposed;

        /// <summary>Transmit retries left for the last command: timeouts and device resend requests use them.</summary>
        protected int _txRetryCount;

        /// <summary>Receive retries left for the last command: bad responses and receive errors use them.</summary>
        protected int _rxRetryCount;

        /// <summary>
        /// If true, an IOException from SendCommand finishes the operation with a ComPort error;
        /// otherwise it is thrown to the caller of SendCommand.
        /// </summary>
        protected bool _handleSendCommandIOException = true;

        /// <summary>Gets the interface to the device.</summary>
        public Comm Comm { get; private set; }

        public bool IsActive { get; private set; }

        public int MinRxTimeout { get; set; }

        public int MaxTxRetries { get; set; }

        public int MaxRxRetries { get; set; }

        public event EventHandler<OperationFinishedEventArgs> Finished;
        public event EventHandler<OperationErrorEventArgs> Error;
        public event EventHandler<OperationProgressUpdateEventArgs> ProgressUpdate;

        protected Operation(Comm comm)
        {
            if (comm == null)
            {
                throw new ArgumentNullException("comm");
            }

            Comm = comm;
            MinRxTimeout = 300;
            MaxTxRetries = 1;
            MaxRxRetries = 1;
            _timeoutTimer = new TimeoutTimer(TimeoutTimerCallback);
        }

        #region IOperation

        public void Start()
        {
            lock (_syncRoot)
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }

                if (IsActive)
                {
                    throw new InvalidOperationException("Operation is already running.");
                }

                _txRetryCount = MaxTxRetries;
                _rxRetryCount = MaxRxRetries;
                _awaitedAnswers.Clear();
                IsActive = true;
                Comm.PacketReceived += Comm_PacketReceived;
                Comm.CommError += Comm_CommError;

                try
                {
                    StartOperation();
                }
                catch
                {
                    IsActive = false;
                    StopOperation(false);
                    throw;
                }
            }
        }

        public void Abort()
        {
            lock (_syncRoot)
            {
                if (!IsActive)
                {
                    return;
                }

                _logger.Trace("~ Abort ~");
                IsActive = false;
                StopOperation(true);
                RaiseFinished(new OperationFinishedEventArgs(false));
            }
        }

        public void Dispose()
        {
            lock (_syncRoot)
            {
                if (_disposed)
                {
                    return;
                }

                if (IsActive)
                {
                    IsActive = false;
                    StopOperation(false);
                }

                _timeoutTimer.Dispose();
                _disposed = true;
            }
        }

        #endregion

        #region For derived operations

        /// <summary>Sends the first command(s); runs inside Start.</summary>
        protected abstract void StartOperation();

        /// <summary>
        /// Stops waiting for responses. Derived operations release what they hold, then call this.
        /// </summary>
        /// <param name="aborting">If true, the user aborted the operation.</param>
        protected virtual void StopOperation(bool aborting)
        {
            StopTimeoutTimer();
            Comm.PacketReceived -= Comm_PacketReceived;
            Comm.CommError -= Comm_CommError;
        }

        /// <summary>
        /// Handles the generic responses: a device resend request or a CRC NACK for command 0 resends
        /// the last command, an invalid packet asks the device to resend its response.
        /// </summary>
        /// <returns>True if the response was consumed here.</returns>
        protected virtual bool HandleResponse(DeviceResponse response)
        {
            bool crcNack = response.IsNack && (response.Command == Command.Unknown);
            if (crcNack || (response.Command == Command.ResendLast))
            {
                ResendLastCommand();
                return true;
            }

            if (!response.IsValid)
            {
                RequestResend("Invalid response received.");
                return true;
            }

            return false;
        }

        /// <summary>A packet was lost to a receive error: asks for a resend, or fails on a port error.</summary>
        protected virtual void HandleCommError(CommErrorEventArgs e)
        {
            if (e.EventType == CommErrorType.ComPort)
            {
                OperationFinished(OperationErrorType.ComPort, e.Message);
            }
            else
            {
                RequestResend(e.Message);
            }
        }

        /// <summary>No response came in time: resends the last command while transmit retries are left.</summary>
        protected virtual void HandleTimeout()
        {
            _logger.Trace("~ Rx Timeout ~");

            if (_txRetryCount > 0)
            {
                _txRetryCount--;
                Resend();
            }
            else
            {
                OperationFinished(OperationErrorType.ConnectionLost, "Device did not respond to " + CommandName + ".");
            }
        }

        protected void BeginSendCommand(Command command, int processingTime)
        {
            BeginSendCommand(new DeviceCommand(command), processingTime);
        }

        protected void BeginSendCommand(DeviceCommand command)
        {
            BeginSendCommand(command, 0);
        }

        /// <summary>Sends the command from the thread pool, so Start returns at once.</summary>
        protected void BeginSendCommand(DeviceCommand command, int processingTime)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                lock (_syncRoot)
                {
                    if (IsActive)
                    {
                        SendCommand(command, processingTime, MaxTxRetries);
                    }
                }
            });
        }

        protected void SendCommand(Command command, int processingTime)
        {
            SendCommand(new DeviceCommand(command), processingTime, MaxTxRetries);
        }

        protected void SendCommand(Command command, int processingTime, int txRetries)
        {
            SendCommand(new DeviceCommand(command), processingTime, txRetries);
        }

        protected void SendCommand(DeviceCommand command)
        {
            SendCommand(command, 0, MaxTxRetries);
        }

        protected void SendCommand(DeviceCommand command, int processingTime)
        {
            SendCommand(command, processingTime, MaxTxRetries);
        }

        /// <summary>
        /// Sends a command and starts the response timeout: MinRxTimeout plus the processing time
        /// plus the time to transmit the framed packet.
        /// </summary>
        protected void SendCommand(DeviceCommand command, int processingTime, int txRetries)
        {
            byte[] packet = command.ToByteArray();

            _lastCommand = command;
            _processingTime = processingTime;
            _txRetryCount = txRetries;
            _rxRetryCount = MaxRxRetries;
            lock (_syncRoot)
            {
                _awaitedAnswers.Add(command.Command);
            }

            _logger.Trace("Tx: {0}", command);
            Send(() => Comm.SendPacket(packet), packet.Length + Comm.FramingBytesCount);
        }

        protected void StartTimeoutTimer(int msTimeout)
        {
            // A send from a thread of the operation's own can still run after a Dispose.
            if (_disposed)
            {
                return;
            }

            _timeoutDue = Environment.TickCount + msTimeout;
            _timeoutTimer.Start(msTimeout);
        }

        protected void StopTimeoutTimer()
        {
            if (!_disposed)
            {
                _timeoutTimer.Stop();
            }
        }

        protected void OperationSuccess()
        {
            lock (_syncRoot)
            {
                if (!IsActive)
                {
                    return;
                }

                IsActive = false;
                StopOperation(false);
                RaiseFinished(new OperationFinishedEventArgs(true));
            }
        }

        protected void OperationFinished(OperationErrorType errorType)
        {
            OperationFinished(errorType, ErrorCode.None, errorType.ToString() + " error.");
        }

        protected void OperationFinished(OperationErrorType errorType, ErrorCode errorCode)
        {
            OperationFinished(errorType, errorCode, "Device responded to " + CommandName + " with " + errorCode + " error.");
        }

        protected void OperationFinished(OperationErrorType errorType, string message)
        {
            OperationFinished(errorType, ErrorCode.None, message);
        }

        /// <summary>Finishes the operation with an error.</summary>
        protected void OperationFinished(OperationErrorType errorType, ErrorCode errorCode, string message)
        {
            lock (_syncRoot)
            {
                if (!IsActive)
                {
                    return;
                }

                _logger.Trace("~ Error: {0} ({1}) {2} ~", errorType, errorCode, message);
                IsActive = false;
                StopOperation(false);

                EventHandler<OperationErrorEventArgs> handler = Error;
                if (handler != null)
                {
                    handler(this, new OperationErrorEventArgs(errorType, errorCode, message));
                }
            }
        }

        protected void OperationFinishedUnexpectedResponseError(Command command)
        {
            OperationFinished(OperationErrorType.DeviceComm, "Unexpected response to command " + command + " received while waiting for " + CommandName + ".");
        }

        /// <summary>Reports progress as the position of current between min and max, in percent.</summary>
        protected void OperationProgressUpdate(int current, int min, int max)
        {
            EventHandler<OperationProgressUpdateEventArgs> handler = ProgressUpdate;
            if ((handler != null) && (max > min))
            {
                handler(this, new OperationProgressUpdateEventArgs((int)((long)(current - min) * 100 / (max - min))));
            }
        }

        #endregion

        #region Private

        private string CommandName
        {
            get { return _lastCommand == null ? "nothing" : _lastCommand.Command.ToString(); }
        }

        /// <summary>The device did not get the last command right: sends it again while transmit retries are left.</summary>
        private void ResendLastCommand()
        {
            if (_txRetryCount > 0)
            {
                _txRetryCount--;
                _logger.Trace("~ Resend requested ~");
                Resend();
            }
            else
            {
                OperationFinished(OperationErrorType.ConnectionLost, "Device could not receive " + CommandName + ".");
            }
        }

        /// <summary>A response was lost: asks the device to send it again while receive retries are left.</summary>
        private void RequestResend(string reason)
        {
            _logger.Trace("Rx: ~ {0} ~", reason);

            if (_rxRetryCount > 0)
            {
                _rxRetryCount--;
                byte[] packet = new DeviceCommand(Command.ResendLast).ToByteArray();
                Send(() => Comm.SendPacket(packet), packet.Length + Comm.FramingBytesCount);
            }
            else
            {
                OperationFinished(OperationErrorType.ConnectionLost, reason);
            }
        }

        private void Resend()
        {
            Send(() => Comm.ResendPacket(), _lastCommand.ToByteArray().Length + Comm.FramingBytesCount);
        }

        /// <summary>
        /// Starts the timeout before writing, so a fast response cannot find the timer unset.
        /// </summary>
        private void Send(Action write, int packetLength)
        {
            int txTime = (int)Math.Ceiling((double)packetLength * 10 / Math.Max(Comm.BaudRate, 1) * 1000);
            StartTimeoutTimer(MinRxTimeout + _processingTime + txTime);

            try
            {
                write();
            }
            catch (IOException ex)
            {
                _logger.DebugException("Exception", ex);
                StopTimeoutTimer();
                if (!_handleSendCommandIOException)
                {
                    throw;
                }
                OperationFinished(OperationErrorType.ComPort, ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                // The port was closed under the operation.
                _logger.DebugException("Exception", ex);
                StopTimeoutTimer();
                OperationFinished(OperationErrorType.ComPort, ex.Message);
            }
        }

        private void RaiseFinished(OperationFinishedEventArgs e)
        {
            EventHandler<OperationFinishedEventArgs> handler = Finished;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void Comm_PacketReceived(object sender, EventArgs e)
        {
            lock (_syncRoot)
            {
                byte[] packet;
                while (IsActive && ((packet = Comm.GetPacket()) != null))
                {
                    DeviceResponse response = new DeviceResponse(packet);
                    _logger.Trace("Rx: {0}", response);
                    // An answer to a command this stage has not sent, or a second answer to one it
                    // has (one it resent), belongs to an earlier command: it is dropped, and the
                    // wait goes on.
                    if (response.IsValid && (response.Command != Command.Unknown) && !_awaitedAnswers.Remove(response.Command))
                    {
                        _logger.Trace("Rx: ~ Dropped, no answer to {0} awaited ~", response.Command);
                        continue;
                    }
                    StopTimeoutTimer();
                    if (!HandleResponse(response) && IsActive && !_timeoutTimer.IsActive)
                    {
                        // Not the awaited response: keep waiting for it.
                        StartTimeoutTimer(MinRxTimeout);
                    }
                }
            }
        }

        private void Comm_CommError(object sender, CommErrorEventArgs e)
        {
            lock (_syncRoot)
            {
                if (IsActive)
                {
                    StopTimeoutTimer();
                    HandleCommError(e);
                }
            }
        }

        private void TimeoutTimerCallback(object state)
        {
            lock (_syncRoot)
            {
                if (!IsActive || _disposed || !_timeoutTimer.IsActive)
                {
                    return;
                }

                // A callback that was already due when the timer was restarted waits out the rest.
                int remaining = _timeoutDue - Environment.TickCount;
                if (remaining > 0)
                {
                    _timeoutTimer.Start(remaining);
                    return;
                }

                _timeoutTimer.Stop();
                HandleTimeout();
            }
        }

        #endregion
    }
}
