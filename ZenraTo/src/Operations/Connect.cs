/*
 * Connects to the device over Comm, optionally helped by a resetter that is either hardware or a
 * software one with a list of baud rates. StartOperation checks the state, records the requested
 * baud rate, switches to the resetter's first rate if it has one, and queues
 * TryConnectThreadPoolCallback to open the port and send Connect. After that, HandleResponse,
 * HandleCommError and HandleTimeout drive the flow. A good reply at a rate other than the
 * requested one reopens the port at the requested rate and connects again. Failures before that
 * point go to TryResetViaUserFw, which walks the resetter's rates using _resetterBaudRateIndex,
 * resets the device and retries.
 */
using System;
using System.IO;
using System.Threading;
using NLog;
using ZenraTo.DeviceResetters;

namespace ZenraTo.Operations
{
    /// <summary>
    /// Operation to gain access to the device.
    /// </summary>
    public class Connect : Operation
    {
        /// <summary>
        /// Used in place of ConnectRetries for the first attempt when a software resetter is
        /// present, for the reason given where it is applied.
        /// </summary>
        private const int _firstConnectWResetterRetries = 1;

        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set by HandleCommError so that the next timeout goes straight to a reset instead of
        /// resending Connect.
        /// </summary>
        private bool _commError;
        /// <summary>
        /// True once a reply arrived at the resetter's rate; after that, a bad reply or exhausted
        /// retries is reported as ConnectionLost instead of triggering a reset.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// The rate Comm had when the operation started; the final connection must be made at this
        /// rate.
        /// </summary>
        private int _requestedBaudRate;
        /// <summary>
        /// Position in DeviceResetter.BaudRates for the next software reset; set to 0 on each start
        /// and only ever increased.
        /// </summary>
        private int _resetterBaudRateIndex;

        /// <summary>
        /// Gets or sets the device resetter.
        /// </summary>
        public IDeviceResetter DeviceResetter { get; set; }

        /// <summary>
        /// Gets or sets the number of times to retry connecting to the device.
        /// </summary>
        public int ConnectRetries { get; set; }

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="comm">The interface to the device.</param>
        public Connect(Comm comm)
            : this(comm, null) { }

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="comm">The interface to the device.</param>
        /// <param name="deviceResetter">The device resetter to use if needed.</param>
        public Connect(Comm comm, IDeviceResetter deviceResetter)
            : this(comm, deviceResetter, 2) { }

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="comm">The interface to the device.</param>
        /// <param name="deviceResetter">The device resetter to use if needed.</param>
        /// <param name="connectRetries">The number of times to retry connecting to the device.</param>
        public Connect(Comm comm, IDeviceResetter deviceResetter, int connectRetries)
            : base(comm)
        {
            // IOExceptions from SendCommand are caught here, in TryConnect and HandleTimeout, and
            // turned into a reset attempt.
            _handleSendCommandIOException = false;

            DeviceResetter = deviceResetter;
            ConnectRetries = connectRetries;
        }

        /// <summary>
        /// Runs the operation.
        /// </summary>
        protected override void StartOperation()
        {
            if (this.Comm.IsOpen)
            {
                throw new InvalidOperationException("Device is already connected.");
            }

            // A software resetter must list at least one rate, because BaudRates[0] is read below
            // and TryResetViaUserFw indexes the list; hardware resetters skip this check.
            if ((DeviceResetter != null) && (!DeviceResetter.IsHardwareResetter))
            {
                if ((DeviceResetter.BaudRates == null) || (DeviceResetter.BaudRates.Count == 0))
                {
                    throw new InvalidOperationException("DeviceResetter is invalid.");
                }
            }

            _connected = false;
            _resetterBaudRateIndex = 0;
            // Saved before it may be overwritten with the resetter's first rate.
            _requestedBaudRate = this.Comm.BaudRate;
            int retries = ConnectRetries;

            if ((DeviceResetter != null) && (!DeviceResetter.IsHardwareResetter))
            {
                // Example: requested 460800 and resetter rate 115200; the first connect is made at
                // 115200, then HandleResponse closes the port, waits, and reopens it at 460800.
                this.Comm.BaudRate = DeviceResetter.BaudRates[0];

                // minimize any bootloader code corruption
                retries = _firstConnectWResetterRetries;
            }

            // Opening the port and sending run on a thread-pool thread so StartOperation returns
            // at once; retries is boxed here and unboxed in the callback.
            ThreadPool.QueueUserWorkItem(TryConnectThreadPoolCallback, retries);
        }

        /// <summary>
        /// Stops the operation.
        /// </summary>
        /// <param name="aborting">If true, the user aborted the operation;
        /// otherwise, the operation succeeded or failed and is stopping by itself.</param>
        protected override void StopOperation(bool aborting)
        {
            // Only an abort closes the port here, so after success the port stays open.
            if (aborting && this.Comm.IsOpen)
            {
                this.Comm.ClosePort();
            }

            base.StopOperation(aborting);
        }

        /// <summary>
        /// Handles the device's response.
        /// </summary>
        /// <param name="response">The response from the device.</param>
        /// <returns>False, if the response was not expected and the operation needs to keep waiting.</returns>
        protected override bool HandleResponse(DeviceResponse response)
        {
            // Anything other than a valid Connect reply is treated as a failed attempt.
            if (!response.IsValid
                || (response.Command != Command.Connect))
            {
                if (_connected)
                {
                    // connection was lost in the middle of the operation
                    OperationFinished(OperationErrorType.ConnectionLost);
                }
                else
                {
                    // Before any connection, a bad reply triggers a reset at the next resetter
                    // rate; DeviceNotFound follows only when no reset was started.
                    if (!TryResetViaUserFw())
                    {
                        OperationFinished(OperationErrorType.DeviceNotFound);
                    }
                }
            }
            else
            {
                if (response.IsNack)
                {
                    // A NACK ends the operation with the device's error code; no reset is tried.
                    OperationFinished(OperationErrorType.Operation, response.GetErrorCode());
                }
                else
                {
                    // Replies at the resetter's rate complete only the first phase; replies at the
                    // requested rate mean success.
                    if (this.Comm.BaudRate != _requestedBaudRate)
                    {
                        _connected = true;
                        _logger.Trace("Connected @ {0} bps, trying to connect @ {1} bps.", this.Comm.BaudRate, _requestedBaudRate);

                        // made initial connection, now connect with correct baud rate
                        this.Comm.ClosePort();
                        Thread.Sleep(300);
                        this.Comm.BaudRate = _requestedBaudRate;

                        // OpenPort already ends the operation on failure, so nothing more is done
                        // when it returns false.
                        if (OpenPort())
                        {
                            // The second phase uses the full ConnectRetries, not the reduced
                            // first-attempt count.
                            TryConnect(ConnectRetries);
                        }
                    }
                    else
                    {
                        OperationSuccess();
                    }
                }
            }

            // Always true, because each branch either ends the operation or starts a new attempt.
            return true;
        }

        /// <summary>
        /// Handles Comm errors.
        /// </summary>
        /// <param name="e">The CommErrorEventArgs object associated with the event.</param>
        protected override void HandleCommError(CommErrorEventArgs e)
        {
            if (e.EventType == CommErrorType.ComPort)
            {
                _logger.Trace("Rx: ~ Comm Error (ComPort.{0}) ~", e.SerialError);
            }
            else
            {
                _logger.Trace("Rx: ~ Comm Error ({0}) ~", e.EventType);
            }

            // wait for more errors
            _commError = true;
            // A short timer gathers a burst of errors; when it fires, HandleTimeout sees
            // _commError and resets instead of resending.
            StartTimeoutTimer(100);
        }

        /// <summary>
        /// Handles a response timeout.
        /// </summary>
        protected override void HandleTimeout()
        {
            bool reset = false;

            if (_commError)
            {
                _commError = false;
                reset = true;
            }
            else
            {
                _logger.Trace("~ Rx Timeout ~");

                // Each timeout resends Connect while _txRetryCount is above zero, passing the
                // lowered count.
                if (_txRetryCount > 0)
                {
                    _txRetryCount--;

                    try
                    {
                        SendCommand(Command.Connect, CommandProcessingTime.Connect, _txRetryCount);
                    }
                    catch (IOException exc)
                    {
                        _logger.DebugException("Exception", exc);

                        Thread.Sleep(300);

                        if (!TryResetViaUserFw())
                        {
                            OperationFinished(OperationErrorType.DeviceNotFound);
                        }
                    }
                }
                else
                {
                    // Retries are used up: after a connection this is a lost link, otherwise a
                    // reset is tried.
                    if (_connected)
                    {
                        // connection was lost in the middle of the operation
                        OperationFinished(OperationErrorType.ConnectionLost);
                    }
                    else
                    {
                        reset = true;
                    }
                }
            }

            if (reset)
            {
                if (!TryResetViaUserFw())
                {
                    OperationFinished(OperationErrorType.DeviceNotFound);
                }
            }
        }

        private void TryConnect(int retries)
        {
            // A hardware resetter resets the device before every connect attempt, including the
            // reconnect at the requested rate.
            if ((DeviceResetter != null) && (DeviceResetter.IsHardwareResetter))
            {
                DeviceResetter.ResetDevice(this.Comm);
            }

            try
            {
                SendCommand(Command.Connect, CommandProcessingTime.Connect, retries);
            }
            catch (IOException exc)
            {
                _logger.DebugException("Exception", exc);

                Thread.Sleep(300);

                if (!TryResetViaUserFw())
                {
                    OperationFinished(OperationErrorType.DeviceNotFound);
                }
            }
        }

        private void TryConnectThreadPoolCallback(object retries)
        {
            if (OpenPort())
            {
                TryConnect((int)retries);
            }
        }

        private bool TryResetViaUserFw()
        {
            // Returns true when it has dealt with the outcome itself, by starting a new connect or
            // ending the operation; false means no reset was made and the caller reports
            // DeviceNotFound.
            if ((DeviceResetter == null)
                || (DeviceResetter.IsHardwareResetter)
                || (_resetterBaudRateIndex >= DeviceResetter.BaudRates.Count))
            {
                return false;
            }

            // Reports index + 1 against Count + 2; with three rates the first reset reports 1, 0,
            // 5.
            OperationProgressUpdate((_resetterBaudRateIndex + 1), 0, (DeviceResetter.BaudRates.Count + 2));

            // The port is closed only when the rate must change; the loop below reopens it at the
            // new rate.
            if (this.Comm.BaudRate != DeviceResetter.BaudRates[_resetterBaudRateIndex])
            {
                this.Comm.ClosePort();
                Thread.Sleep(300);
            }

            while (true)
            {
                // Tries rates in order until the port opens; rates rejected with
                // ArgumentOutOfRangeException or IOException are skipped by moving the index on.
                while (!this.Comm.IsOpen && (_resetterBaudRateIndex < DeviceResetter.BaudRates.Count))
                {
                    Thread.Sleep(50);

                    try
                    {
                        this.Comm.BaudRate = DeviceResetter.BaudRates[_resetterBaudRateIndex];
                        this.Comm.OpenPort();
                    }
                    catch (ArgumentOutOfRangeException exc)
                    {
                        _logger.DebugException("Exception", exc);
                        _resetterBaudRateIndex++;
                        continue;
                    }
                    catch (UnauthorizedAccessException exc)
                    {
                        _logger.DebugException("Exception", exc);
                        // Denied access ends the operation at once instead of trying further
                        // rates.
                        OperationFinished(OperationErrorType.ComPort, exc.Message);
                        return false;
                    }
                    catch (IOException exc)
                    {
                        _logger.DebugException("Exception", exc);
                        _resetterBaudRateIndex++;
                        continue;
                    }

                    Thread.Sleep(10);
                    break;
                }
                // Every rate has been used, so no reset is possible.
                if (_resetterBaudRateIndex >= DeviceResetter.BaudRates.Count)
                {
                    return false;
                }

                _logger.Trace("Resetting device via {0} @ {1} bps", DeviceResetter.ToString(),
                    DeviceResetter.BaudRates[_resetterBaudRateIndex]);

                try
                {
                    DeviceResetter.ResetDevice(this.Comm);
                }
                catch (TimeoutException exc)
                {
                    // A timeout or invalid operation during the reset ends the operation;
                    // returning true keeps the caller from also reporting DeviceNotFound.
                    _logger.DebugException("Exception", exc);
                    OperationFinished(OperationErrorType.ComPort, exc.Message);
                    return true;
                }
                catch (InvalidOperationException exc)
                {
                    _logger.DebugException("Exception", exc);
                    OperationFinished(OperationErrorType.ComPort, exc.Message);
                    return true;
                }
                catch (IOException exc)
                {
                    // An I/O error during reset moves on to the next speed, reopening the port at it.
                    _logger.DebugException("Exception", exc);
                    this.Comm.ClosePort();
                    _resetterBaudRateIndex++;
                    continue;
                }

                // The index only grows, so each speed is tried at most once by each start.
                _resetterBaudRateIndex++;
                // The connect runs at the resetter's rate with full retries; if it succeeds and
                // the rates differ, HandleResponse switches to the requested rate.
                TryConnect(ConnectRetries);
                return true;
            }
        }

        /// <summary>
        /// Any failure to open ends the operation with a ComPort error and returns false, so
        /// callers only need to stop.
        /// </summary>
        private bool OpenPort()
        {
            try
            {
                this.Comm.OpenPort();
            }
            catch (ArgumentOutOfRangeException exc)
            {
                _logger.DebugException("Exception", exc);
                OperationFinished(OperationErrorType.ComPort, exc.Message);
                return false;
            }
            catch (UnauthorizedAccessException exc)
            {
                _logger.DebugException("Exception", exc);
                OperationFinished(OperationErrorType.ComPort, exc.Message);
                return false;
            }
            catch (IOException exc)
            {
                _logger.DebugException("Exception", exc);
                string msg;

                // An IOException with exactly this message is reported as an unsupported baud
                // rate; any other message is passed through unchanged.
                if (exc.Message == "The parameter is incorrect.\r\n")
                {
                    msg = "Baud rate is not supported.";
                }
                else
                {
                    msg = exc.Message;
                }

                OperationFinished(OperationErrorType.ComPort, msg);
                return false;
            }

            // Brief pause after opening before the first command is sent.
            Thread.Sleep(10);
            return true;
        }
    }
}
