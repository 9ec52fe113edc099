using System;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.CompilerServices;

using NLog;

using Cyreza.EllaNor;
using ZenraTo.Firmware;
using ZenraTo.Operations;


namespace ZenraTo
{
    /// <summary>
    /// Provides access to devices running the CYREZA128 bootloader program
    /// or having a user application with the ZenraTo component.
    /// </summary>
    public sealed class Bootloader : IDisposable
    {

        #region Construction and destruction

        /// <summary>
        /// Creates a new instance of a Bootloader object.
        /// Event handlers will be called from <paramref name="eventReceiver"/>'s thread, which should be the UI thread of the hosting application.
        /// </summary>
        /// <param name="eventReceiver">An object that will receive all event signals from the DeviceController class.</param>
        public Bootloader(Control eventReceiver)
            : this()
        {
            // Events are marshalled onto this control's thread with BeginInvoke, so handlers run
            // asynchronously and only after the control's message loop processes them.
            EventReceiver = eventReceiver;
        }

        /// <summary>
        /// Creates a new instance of the Bootloader class.
        /// Event handlers will be called from a new thread from the .NET thread pool, unless an Event Receiver is set.
        /// </summary>
        /// <remarks>This object can be reused to send multiple commands once a device is connected to a PC. However, one object manages the connection to only one device.</remarks>
        public Bootloader()
        {
            // The port-closing event starts signalled so that event dispatchers and reconnects
            // don't block when no close is pending.
            _comm = new Comm();
            _deviceInfo = new DeviceInfo();
            _closingComPort = new ManualResetEvent(true);

            ComPortName = "COM1";
            BaudRate = 38400;
            // -1 is passed unchanged to every UploadFirmware operation; how a negative size is
            // handled is left to that operation.
            ChunkSize = -1;
            // Only MinRxTimeout is given a default here; MinRxTimeoutOnConnect stays 0 unless the
            // caller sets it, and Connect operations use that value instead.
            MinRxTimeout = 300;
            MaxTxRetries = 1;
            MaxRxRetries = 1;
            AutoUpdateDeviceInfo = true;
            // With this on, Disconnect sends a device reset and finishes asynchronously; with it
            // off, the port is closed and success is reported at once.
            StartUserFwOnDisconnect = true;
        }

        #endregion


        #region Public methods

        /// <summary>
        /// Connects to a device over a stream that replaces the COM port, and updates the device's info.
        /// The stream's owner has opened it and set its speed.
        /// </summary>
        /// <param name="stream">Stream to the device.</param>
        /// <param name="deviceResetter">Device resetter.</param>
        public void Connect(System.IO.Stream stream, IDeviceResetter deviceResetter)
        {
            _comm.Stream = stream;
            DeviceResetter = deviceResetter;
            Connect();
        }

        /// <summary>
        /// Connects to a device and updates the device's info.
        /// </summary>
        /// <param name="comPortName">COM port name.</param>
        /// <param name="baudRate">Baud Rate.</param>
        /// <param name="deviceResetter">Device resetter.</param>
        /// <remarks>The connection serial port parameters are 8 data bits, no parity and 1 stop bit.</remarks>
        /// <exception cref="System.InvalidOperationException">Device object is not properly set up or the device is in an invalid state.</exception>
        /// <exception cref="System.ObjectDisposedException">Device object is disposed.</exception>
        public void Connect(string comPortName, int baudRate, IDeviceResetter deviceResetter)
        {
            // The resetter is stored in a property, so later Connect() calls without arguments
            // reuse it until it is replaced.
            DeviceResetter = deviceResetter;
            Connect(comPortName, baudRate);
        }

        /// <summary>
        /// Connects to a device and updates the device's info.
        /// </summary>
        /// <param name="comPortName">COM port name.</param>
        /// <param name="baudRate">Baud Rate.</param>
        /// <remarks>The connection serial port parameters are 8 data bits, no parity and 1 stop bit.</remarks>
        /// <exception cref="System.InvalidOperationException">Device object is not properly set up or the device is in an invalid state.</exception>
        /// <exception cref="System.ObjectDisposedException">Device object is disposed.</exception>
        public void Connect(string comPortName, int baudRate)
        {
            // The port name and baud rate are kept in properties and stay in effect for later
            // parameterless Connect calls.
            ComPortName = comPortName;
            BaudRate = baudRate;
            _comm.Stream = null;
            Connect();
        }

        /// <summary>
        /// Connects to a device and updates the device's info.
        /// </summary>
        /// <remarks>The connection serial port parameters are 8 data bits, no parity and 1 stop bit.</remarks>
        /// <exception cref="System.InvalidOperationException">Device object is not properly set up or the device is in an invalid state.</exception>
        /// <exception cref="System.ObjectDisposedException">Device object is disposed.</exception>
        public void Connect()
        {
            // The configuration checks run before the disposed check, so a disposed object with a
            // bad port name reports InvalidOperationException rather than ObjectDisposedException.
            if (ComPortName == null)
                throw new InvalidOperationException("ComPortName is null.");
            if (!ComPortName.StartsWith("COM", StringComparison.Ordinal))
                throw new InvalidOperationException("ComPortName does not start with 'COM'.");
            if (BaudRate <= 0)
                throw new InvalidOperationException("BaudRate is out of range.");
            if (_disposed)
                throw new ObjectDisposedException("Device");
            // An open port that is not marked as connected, for example one still closing after an
            // error, also blocks a new connection.
            if (IsConnected || _comm.IsOpen)
                throw new InvalidOperationException("Device is already connected.");
            if (IsActive)
                throw new InvalidOperationException("Device is not idle. Another operation is in progress.");

            _comm.ComPortName = ComPortName;
            _comm.BaudRate = BaudRate;

            // _currentOperation must be set before the operation starts, because the Finished,
            // Error and ProgressUpdate handlers branch on it.
            _currentOperation = DeviceOperation.Connect;
            StartNewOperation(new Operations.Connect(_comm, DeviceResetter));
            // Cached info is invalidated only after Start succeeds, so a connect attempt that
            // throws leaves the previous info in place.
            _deviceInfo.InvalidateAll();
            // Connect progress is split into 10% initial, 10–40% for the Connect step and 40–100%
            // for the automatic info update; without the auto update, Connect maps to 10–100%.
            CurrentOperationProgressUpdate(10);
        }

        /// <summary>
        /// Disconnects from a connected device.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">Device object is not properly set up or the device is in an invalid state.</exception>
        /// <exception cref="System.ObjectDisposedException">Device object is disposed.</exception>
        public void Disconnect()
        {
            if (_disposed)
                throw new ObjectDisposedException("Device");
            if (!IsConnected)
                throw new InvalidOperationException("Device is not connected.");
            if (IsActive)
                throw new InvalidOperationException("Device is not idle. Another operation is in progress.");

            // In both branches the operation stays recorded as Disconnect, so the success event
            // reports Disconnect.
            _currentOperation = DeviceOperation.Disconnect;
            if (StartUserFwOnDisconnect)
                StartNewOperation(new Operations.ResetDevice(_comm));
            else
            {
                // The port is closed on a pool thread; the success handler waits on
                // _closingComPort, so the client sees the event only after the port is closed.
                _isConnected = false;
                CloseComPort();
                CurrentOperationSuccess();
            }
        }

        /// <summary>
        /// Starts the Update Device Info operation, updating the device's info.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">Device object is not properly set up or the device is in an invalid state.</exception>
        /// <exception cref="System.ObjectDisposedException">Device object is disposed.</exception>
        public void UpdateDeviceInfo()
        {
            if (_disposed)
                throw new ObjectDisposedException("Device");
            if (!IsConnected)
                throw new InvalidOperationException("Device is not connected.");
            if (IsActive)
                throw new InvalidOperationException("Device is not idle. Another operation is in progress.");

            _currentOperation = DeviceOperation.UpdateDeviceInfo;
            // The operation gets a copy of the info, so its update flags choose what to read, and
            // the cache changes only when the operation finishes successfully.
            StartNewOperation(new Operations.UpdateDeviceInfo(_comm, GetDeviceInfo()));
        }

        /// <summary>
        /// Starts the Initialize Device operation, initializing a device.
        /// </summary>
        /// <param name="initData"><see cref="DeviceInitializer"/> object.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="initData"/> is <see langword="null"/></exception>
        /// <exception cref="System.ArgumentException"><paramref name="initData"/> is invalid.</exception>
        /// <exception cref="System.InvalidOperationException">Device object is not properly set up or the device is in an invalid state.</exception>
        /// <exception cref="System.ObjectDisposedException">Device object is disposed.</exception>
        public void InitializeDevice(DeviceInitializer initData)
        {
            if (initData == null)
                throw new ArgumentNullException("initData");
            if (!initData.IsValid)
                throw new ArgumentException("DeviceInitializer is invalid.", "initData");
            if (_disposed)
                throw new ObjectDisposedException("Device");
            if (!IsConnected)
                throw new InvalidOperationException("Device is not connected.");
            if (IsActive)
                throw new InvalidOperationException("Device is not idle. Another operation is in progress.");

            _currentOperation = DeviceOperation.InitializeDevice;
            StartNewOperation(new Operations.InitializeDevice(_comm, initData));
            // IsInitialized is marked stale because initialization is only confirmed by the info
            // read that follows it.
            _deviceInfo.IsInitialized.IsValid = false;
            CurrentOperationProgressUpdate(10);
        }

        /// <summary>
        /// Starts the Upload Firmware operation, uploading firmware to a device.
        /// </summary>
        /// <param name="firmwareSet"><see cref="Firmware.FirmwareSet"/> object.</param>
        /// <param name="chunkSize">The firmware will be uploaded in payloads of <paramref name="chunkSize"/> bytes each.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="firmwareSet"/> is <see langword="null"/></exception>
        /// <exception cref="System.ArgumentException"><paramref name="firmwareSet"/> is invalid.</exception>
        /// <exception cref="System.InvalidOperationException">Device object is not properly set up or the device is in an invalid state.</exception>
        /// <exception cref="System.ObjectDisposedException">Device object is disposed.</exception>
        public void UploadFirmware(FirmwareSet firmwareSet, int chunkSize)
        {
            // The chunk size is saved in the property and is reused by every chained upload step,
            // including later calls that pass no size.
            ChunkSize = chunkSize;
            UploadFirmware(firmwareSet);
        }

        /// <summary>
        /// Starts the Upload Firmware operation, uploading firmware to a device.
        /// <para>The <see cref="ChunkSize"/> property will be used.</para>
        /// </summary>
        /// <param name="firmwareSet"><see cref="Firmware.FirmwareSet"/> object.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="firmwareSet"/> is <see langword="null"/></exception>
        /// <exception cref="System.ArgumentException"><paramref name="firmwareSet"/> is invalid.</exception>
        /// <exception cref="System.InvalidOperationException">Device object is not properly set up or the device is in an invalid state.</exception>
        /// <exception cref="System.ObjectDisposedException">Device object is disposed.</exception>
        public void UploadFirmware(FirmwareSet firmwareSet)
        {
            if (firmwareSet == null)
                throw new ArgumentNullException("firmwareSet");
            if (_disposed)
                throw new ObjectDisposedException("Device");
            if (!IsConnected)
                throw new InvalidOperationException("Device is not connected.");
            if (IsActive)
                throw new InvalidOperationException("Device is not idle. Another operation is in progress.");
            // The bootloader version picks the first firmware in the set, so an upload needs a
            // prior info update that read it.
            if (!_deviceInfo.BootloaderVersion.IsValid)
                throw new InvalidOperationException("Bootloader version required.");

            _firmware = firmwareSet.GetFirmware(_deviceInfo.BootloaderVersion.Value);
            if (_firmware == null)
                throw new ArgumentException("Invalid FirmwareSet for bootloader " + _deviceInfo.BootloaderVersion.Value + ".", "firmwareSet");

            // The set is kept because later stages are looked up by NextFirmwareIndex or
            // ErrorFirmwareIndex as each upload finishes or fails.
            _firmwareSet = firmwareSet;

            _currentOperation = DeviceOperation.UploadFirmware;
            StartNewOperation(new Operations.UploadFirmware(_comm, _firmware.FirmwareStream, ChunkSize));
            // Firmware validity is unknown until the upload chain ends with an info read.
            _deviceInfo.ValidFirmwarePresent.IsValid = false;
        }

        /// <summary>
        /// The Erase Firmware operation, erasing all firmware from a device.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">Device object is not properly set up or the device is in an invalid state.</exception>
        /// <exception cref="System.ObjectDisposedException">Device object is disposed.</exception>
        public void EraseFirmware()
        {
            if (_disposed)
                throw new ObjectDisposedException("Device");
            if (!IsConnected)
                throw new InvalidOperationException("Device is not connected.");
            if (IsActive)
                throw new InvalidOperationException("Device is not idle. Another operation is in progress.");

            _currentOperation = DeviceOperation.EraseFirmware;
            StartNewOperation(new Operations.EraseFirmware(_comm));
            _deviceInfo.ValidFirmwarePresent.IsValid = false;
        }

        /// <summary>
        /// Enables a feature.
        /// </summary>
        /// <param name="key">Feature's key</param>
        /// <exception cref="System.InvalidOperationException">Device object is not properly set up or the device is in an invalid state.</exception>
        /// <exception cref="System.ObjectDisposedException">Device object is disposed.</exception>
        public void EnableFeature(Int128 key)
        {
            // Int128 is compared with null here; this only matters if Int128 is a reference type
            // or defines its own equality operator.
            if (key == null)
                throw new ArgumentNullException("key");
            if (_disposed)
                throw new ObjectDisposedException("Device");
            if (!IsConnected)
                throw new InvalidOperationException("Device is not connected.");
            if (IsActive)
                throw new InvalidOperationException("Device is not idle. Another operation is in progress.");

            _currentOperation = DeviceOperation.EnableFeature;
            StartNewOperation(new Operations.EnableFeature(_comm, key));
        }

        /// <summary>
        /// Gets a list of features supported by the device.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">Device object is not properly set up or the device is in an invalid state.</exception>
        /// <exception cref="System.ObjectDisposedException">Device object is disposed.</exception>
        public void GetFeatures()
        {
            if (_disposed)
                throw new ObjectDisposedException("Device");
            if (!IsConnected)
                throw new InvalidOperationException("Device is not connected.");
            if (IsActive)
                throw new InvalidOperationException("Device is not idle. Another operation is in progress.");

            _currentOperation = DeviceOperation.GetFeatures;
            StartNewOperation(new Operations.GetFeatures(_comm));
        }



        /// <summary>
        /// Aborts the current operation.
        /// An OperationAborted Device event will be raised once the operation is aborted.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">An operation is not currently in progress.</exception>
        /// <exception cref="System.ObjectDisposedException">Device object is disposed.</exception>
        public void AbortCurrentOperation()
        {
            if (_disposed)
                throw new ObjectDisposedException("Device");
            // Abort requires a connection, so an in-progress Connect can't be aborted through this
            // method.
            if (!IsConnected)
                throw new InvalidOperationException("Device is not connected.");
            if (IsIdle)
                throw new InvalidOperationException("Device is not active. Nothing to abort.");

            // Abort only signals the operation; the Aborted event is raised later from
            // operation_Finished.
            _operation.Abort();
        }

        /// <summary>
        /// Gets the latest device info.
        /// </summary>
        public DeviceInfo GetDeviceInfo()
        {
            // A copy is returned so that callers and operations never share or change the cached
            // instance.
            DeviceInfo di = new DeviceInfo();
            _deviceInfo.CopyTo(di);
            return di;
        }

        /// <summary>
        /// Specifies which items from <paramref name="deviceInfo"/> will be updated by the Update Device Info operation.
        /// If an item doesn't match its update flag, it won't be updated, but its value will be retained.
        /// </summary>
        public void SetDeviceInfoUpdateFlags(DeviceInfo deviceInfo)
        {
            // Only the update flags are copied; cached values stay as they are.
            deviceInfo.CopyUpdateFlagsTo(_deviceInfo);
        }

        #endregion


        #region Public properties

        /// <summary>
        /// The highest firmware version this Bootloader lib supports.
        /// </summary>
        public static Version16 MaxSupportedVersion
        {
            get
            {
                return new Version16(2, 0);
            }
        }

        /// <summary>
        /// Gets or sets the object that will receive all device event signals if events were not raised by the thread pool.
        /// </summary>
        public Control EventReceiver { get; set; }

        /// <summary>
        /// Gets a flag indicating whether a device is connected or not.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // A port that is still open while _isConnected is false counts as disconnected,
                // and so does the reverse.
                return _isConnected && _comm != null && _comm.IsOpen;
            }
        }

        /// <summary>
        /// Gets a flag indicating whether <see cref="Device"/> is waiting for a response from a device. OperationFinished or OperationAborted events will be raised when the flag changes from this state to false.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return _operation != null && _operation.IsActive;
            }
        }

        /// <summary>
        /// Gets a flag indicating whether <see cref="Device"/> is not waiting for a response from a device. This is the opposite state of Active.
        /// <para>Value is true right after instantiation of a <see cref="Device"/> object.</para>
        /// </summary>
        public bool IsIdle
        {
            get
            {
                return !IsActive;
            }
        }

        /// <summary>
        /// Gets/sets the COM port name that will be used to connect to a device.
        /// </summary>
        public string ComPortName { get; set; }

        /// <summary>
        /// Gets/sets the speed in bits per second that will be used to connect to a device.
        /// </summary>
        public int BaudRate { get; set; }

        /// <summary>
        /// Gets/sets the size of payloads used for uploading firmware.
        /// </summary>
        public int ChunkSize { get; set; }

        /// <summary>
        /// Gets/sets resetter used for manually resetting a device.
        /// </summary>
        public IDeviceResetter DeviceResetter { get; set; }

        /// <summary>
        /// Gets/sets the minimum amount of time that must elapse between the previous caracter's transmission and the first character transmitted.
        /// This is the minimum value if overrun errors occur.
        /// </summary>
        /// <exception cref="System.ArgumentOutOfRangeException"><paramref name="value"/> is less than zero</exception>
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
        /// Gets/sets the minimum amount of time to wait from the last RX character before timeout error.
        /// This is the minimum value if overrun errors occur.
        /// </summary>
        public int MinRxTimeout { get; set; }

        /// <summary>
        /// Gets/sets the minimum amount of time to wait from the last RX character before timeout error when connecting.
        /// This is the minimum value if overrun errors occur.
        /// </summary>
        public int MinRxTimeoutOnConnect { get; set; }

        /// <summary>
        /// Gets/sets the maximum number of times a command is retried if a transmit error ocurrs.
        /// </summary>
        public int MaxTxRetries { get; set; }

        /// <summary>
        /// Gets/sets the maximum number of times a command is retried if a receive error ocurrs.
        /// </summary>
        public int MaxRxRetries { get; set; }

        /// <summary>
        /// Gets/sets a flag indicating whether to automatically update the device's info after connecting to it.
        /// </summary>
        public bool AutoUpdateDeviceInfo { get; set; }

        /// <summary>
        /// Gets/sets a flag indicating whether to launch user firmware on disconnect from a device.
        /// </summary>
        public bool StartUserFwOnDisconnect { get; set; }

        #endregion


        #region Public events

        /// <summary>
        /// Occurs when an active operation successfully finishes.
        /// </summary>
        public event EventHandler<DeviceOperationEventArgs> OperationSuccess;

        /// <summary>
        /// Occurs when an active operation is aborted.
        /// </summary>
        public event EventHandler<DeviceOperationEventArgs> OperationAborted;

        /// <summary>
        /// Occurs when an error occurs during an active operation. The operation will automatically be aborted.
        /// </summary>
        public event EventHandler<DeviceOperationErrorEventArgs> OperationError;

        /// <summary>
        /// Occurs when a progress update is triggered from the active operation.
        /// </summary>
        public event EventHandler<DeviceProgressUpdateEventArgs> ProgressUpdate;

        #endregion


        #region Private operation related methods

        /// <summary>
        /// Runs on the operation's thread; it either chains the next step of a multi-step operation
        /// or raises the final event.
        /// </summary>
        private void operation_Finished(object sender, OperationFinishedEventArgs e)
        {
            // The port is closed for a Disconnect even when it was aborted, since the disconnect
            // was already under way.
            if (_currentOperation == DeviceOperation.Disconnect)
            {
                _isConnected = false;
                CloseComPort();
            }

            if (e.Aborted)
            {
                CurrentOperationAborted();
                return;
            }

            // When set, the operation type doesn't fit the current step; this throws after the
            // switch, without raising any client event.
            bool wrongOperation = false;

            // If an operation was successful, we need to start other operations or inform client code.
            switch (_currentOperation)
            {
                case DeviceOperation.Connect:
                    if (_operation is Operations.Connect)
                    {
                        _isConnected = true;

                        if (AutoUpdateDeviceInfo)
                        {
                            // The Connect operation is disposed by hand before being replaced,
                            // because StartNewOperation overwrites _operation without disposing
                            // it.
                            _operation.Dispose();
                            StartNewOperation(new Operations.UpdateDeviceInfo(_comm, GetDeviceInfo()));
                            CurrentOperationProgressUpdate(40);
                        }
                        else
                            CurrentOperationSuccess();
                    }
                    else if (_operation is Operations.UpdateDeviceInfo)
                    {
                        ((Operations.UpdateDeviceInfo)_operation).DeviceInfo.CopyValuesTo(_deviceInfo);
                        CurrentOperationSuccess();
                    }
                    else
                        wrongOperation = true;

                    break;


                case DeviceOperation.Disconnect:
                    if (_operation is Operations.ResetDevice)
                        CurrentOperationSuccess();
                    else
                        wrongOperation = true;

                    break;


                case DeviceOperation.UpdateDeviceInfo:
                    if (_operation is Operations.UpdateDeviceInfo)
                    {
                        ((Operations.UpdateDeviceInfo)_operation).DeviceInfo.CopyValuesTo(_deviceInfo);
                        CurrentOperationSuccess();
                    }
                    else
                        wrongOperation = true;

                    break;


                case DeviceOperation.InitializeDevice:
                    // If Device is initialized, we need to update device info to check the "isInitialized" flag.
                    if (_operation is Operations.InitializeDevice)
                    {
                        _operation.Dispose();
                        // A copy of the current flags is used; if auto update is off, only
                        // IsInitialized is read.
                        DeviceInfo di = GetDeviceInfo();
                        if (!AutoUpdateDeviceInfo)
                            di.SetAllToUpdate(false);

                        di.IsInitialized.ToUpdate = true;
                        StartNewOperation(new Operations.UpdateDeviceInfo(_comm, di));
                        CurrentOperationProgressUpdate(50);
                    }
                    else if (_operation is Operations.UpdateDeviceInfo)
                    {
                        ((Operations.UpdateDeviceInfo)_operation).DeviceInfo.CopyValuesTo(_deviceInfo);
                        // Initialization counts as successful only if the device then reports
                        // being initialized.
                        if (_deviceInfo.IsInitialized.Value)
                            CurrentOperationSuccess();
                        else
                            CurrentOperationError(OperationErrorType.Operation, "Device successfully initialized. However, it's reporting being uninitialized.");
                    }
                    else
                        wrongOperation = true;

                    break;


                case DeviceOperation.UploadFirmware:
                    // Operation is done when a reset finishes.
                    if (_operation is Operations.ResetDevice)
                    {
                        // This is to run user firmware with errors, after a successfully completed process that jumps to user firmware without resets, without errors.
                        if (_firmware is Firmware.NormalFirmware && ((Firmware.NormalFirmware)_firmware).IgnoreErrors)
                        {
                            // After a reset that follows an IgnoreErrors firmware, the port is
                            // closed and reopened, since the device restarted and must be
                            // reconnected.
                            _operation.Dispose();
                            _isConnected = false;
                            CloseComPort();
                            Reconnect();
                        }
                        else
                            wrongOperation = true;
                    }

                    /* For events other than a device reset resulting from an error,
                     * we need either a UploadFirmware operation or a Connect operation.
                     * Connect operations are done to connect to ERROR firmware per instruction inside that firmware.
                     */

                    else if (_operation is Operations.UploadFirmware || _operation is Operations.Connect)
                    {
                        // Even when this branch then sets wrongOperation, the disposed object
                        // stays in _operation and the exception escapes without any client event.
                        _operation.Dispose();

                        // Reconnect to device if required
                        if (_operation is Operations.Connect)
                        {
                            // A reconnect is only expected after an IgnoreErrors firmware; any
                            // other case is an internal error.
                            if (_firmware is Firmware.NormalFirmware && ((Firmware.NormalFirmware)_firmware).IgnoreErrors)
                                _isConnected = true;
                            else
                            {
                                wrongOperation = true;
                                break;
                            }
                        }

                        // Upload next firmware, if required
                        if (_firmware.NextFirmwareIndex < 0)
                        {
                            // After the last normal firmware, check that the device reports valid user firmware
                            if (_firmware is Firmware.NormalFirmware && !((Firmware.NormalFirmware)_firmware).IgnoreErrors)
                            {
                                DeviceInfo di = new DeviceInfo();
                                // Only ValidFirmwarePresent is read, whatever AutoUpdateDeviceInfo
                                // says, which keeps the final check short.
                                di.SetAllToUpdate(false);
                                di.ValidFirmwarePresent.ToUpdate = true;
                                StartNewOperation(new Operations.UpdateDeviceInfo(_comm, di));
                            }
                            else
                                CurrentOperationError(OperationErrorType.Operation, "Firmware file may be corrupted.");
                        }
                        else
                        {
                            // A missing next stage means the set does not match its own chaining
                            // indices.
                            _firmware = _firmwareSet.GetFirmware(_firmware.NextFirmwareIndex);

                            if (_firmware != null)
                                StartNewOperation(new Operations.UploadFirmware(_comm, _firmware.FirmwareStream, ChunkSize));
                            else
                                CurrentOperationError(OperationErrorType.Operation, "Firmware file may be corrupted.");
                        }
                    }

                    /* Update device info operation started after the last firmware.
                     * Device has validFirmwarePresent flag set to true after this.
                     */
                    else if (_operation is Operations.UpdateDeviceInfo)
                    {
                        // The whole item, value plus validity, is copied over the cache.
                        _deviceInfo.ValidFirmwarePresent = ((Operations.UpdateDeviceInfo)_operation).DeviceInfo.ValidFirmwarePresent;
                        if (_deviceInfo.ValidFirmwarePresent.Value)
                            CurrentOperationSuccess();
                        else
                            CurrentOperationError(OperationErrorType.Operation, "Firmware upload was successful. However, device is reporting that user firmware is not valid.");
                    }
                    else
                        wrongOperation = true;

                    break;



                case DeviceOperation.EraseFirmware:
                    if (_operation is Operations.EraseFirmware)
                    {
                        _operation.Dispose();
                        DeviceInfo di = new DeviceInfo();
                        di.SetAllToUpdate(false);
                        // The erase is confirmed by reading ValidFirmwarePresent alone; success
                        // requires it to be false.
                        di.ValidFirmwarePresent.ToUpdate = true;
                        StartNewOperation(new Operations.UpdateDeviceInfo(_comm, di));
                    }
                    else if (_operation is Operations.UpdateDeviceInfo)
                    {
                        _deviceInfo.ValidFirmwarePresent = ((Operations.UpdateDeviceInfo)_operation).DeviceInfo.ValidFirmwarePresent;
                        if (!_deviceInfo.ValidFirmwarePresent.Value)
                            CurrentOperationSuccess();
                        else
                            CurrentOperationError(OperationErrorType.Operation, "Firmware was successfuly erased. However, device is reporting that user firmware is still valid.");
                    }
                    else
                        wrongOperation = true;

                    break;


                case DeviceOperation.EnableFeature:
                    if (_operation is Operations.EnableFeature)
                    {
                        Operations.EnableFeature op = (Operations.EnableFeature)_operation;
                        CurrentOperationSuccess(new EnableFeatureSuccessEventArgs(op.EnabledFeature));
                    }
                    else
                        wrongOperation = true;

                    break;


                case DeviceOperation.GetFeatures:
                    if (_operation is Operations.GetFeatures)
                    {
                        Operations.GetFeatures op = (Operations.GetFeatures)_operation;
                        CurrentOperationSuccess(new GetFeaturesSuccessEventArgs(op.Features));
                    }
                    else
                        wrongOperation = true;

                    break;


                default:
                    break;
            }


            // This runs after any events already raised in the switch, and it throws on the
            // operation's callback thread.
            if (wrongOperation)
                throw new InvalidOperationException("Internal " + GetType() + " error. Invalid Operation object for " + _currentOperation.GetType() + "." + _currentOperation.ToString() + ".");
        }

        private void operation_Error(object sender, OperationErrorEventArgs e)
        {
            switch (_currentOperation)
            {
                case DeviceOperation.Connect:
                case DeviceOperation.Disconnect:
                    _isConnected = false;
                    CloseComPort();
                    break;


                case DeviceOperation.UpdateDeviceInfo:
                case DeviceOperation.InitializeDevice:
                case DeviceOperation.EnableFeature:
                case DeviceOperation.GetFeatures:
                case DeviceOperation.UploadFirmware:
                case DeviceOperation.EraseFirmware:
                    // A failed Connect or reset, or an interface or connection loss, leaves the
                    // link unusable, so the port is closed before any retry or report.
                    if (_operation is Operations.Connect || _operation is Operations.ResetDevice || e.ErrorType == OperationErrorType.ComPort || e.ErrorType == OperationErrorType.ConnectionLost)
                    {
                        _isConnected = false;
                        CloseComPort();
                    }

                    if (_currentOperation == DeviceOperation.UploadFirmware)
                    {
                        // Report errors from reconnecting to the device.
                        if (_operation is Operations.Connect)
                        {
                            // Errors from a reconnect inside the upload chain end the whole
                            // upload.
                            CurrentOperationError(e.ErrorType, "Reconnect error: " + e.Message);
                            return;
                        }

                        // Re-connect if device entered MSP430 firmware bootloader.
                        if (_operation is Operations.ResetDevice)
                        {
                            // After a reset error the port was just closed; Reconnect waits for
                            // that close to finish before opening the port again.
                            _operation.Dispose();
                            Reconnect();
                            return;
                        }

                        if (_operation is Operations.UploadFirmware)
                        {
                            _operation.Dispose();

                            // Retry uploading the device with newer firmware when "IgnoreErrors"
                            if (_firmware is Firmware.NormalFirmware && ((Firmware.NormalFirmware)_firmware).IgnoreErrors)
                            {
                                // After a connection-level failure under IgnoreErrors, the device
                                // is reconnected and the Connect finish handler continues the
                                // chain.
                                if (!_isConnected)
                                {
                                    Reconnect();
                                    return;
                                }
                                else if (e.ErrorType == OperationErrorType.DeviceComm)
                                {
                                    // A communication error triggers a device reset; the reset's
                                    // Finished or Error event then drives the reconnect.
                                    StartNewOperation(new Operations.ResetDevice(_comm));
                                    return;
                                }
                                else if (e.ErrorCode == ErrorCode.Sequence)
                                {
                                    // A Sequence error skips to the next stage, the same as a
                                    // successful upload would.
                                    _firmware = _firmwareSet.GetFirmware(_firmware.NextFirmwareIndex);
                                    if (_firmware != null)
                                    {
                                        StartNewOperation(new Operations.UploadFirmware(_comm, _firmware.FirmwareStream, ChunkSize));
                                        return;
                                    }
                                    CurrentOperationError(OperationErrorType.Operation, "Firmware file may be corrupted.");
                                    return;
                                }
                            }

                            // Ignore verification and always-run errors.
                            else if (_firmware is Firmware.VerificationFirmware && e.ErrorCode == ErrorCode.Verification)
                            {
                                // A verification failure switches to the stage at
                                // ErrorFirmwareIndex instead of ending with an error.
                                _firmware = _firmwareSet.GetFirmware(((Firmware.VerificationFirmware)_firmware).ErrorFirmwareIndex);
                                if (_firmware != null)
                                {
                                    StartNewOperation(new Operations.UploadFirmware(_comm, _firmware.FirmwareStream, ChunkSize));
                                    return;
                                }
                                CurrentOperationError(OperationErrorType.Operation, "Firmware file may be corrupted.");
                                return;
                            }
                        }
                        else
                            throw new InvalidOperationException("Internal " + GetType() + " error. Invalid Operation object for " + _currentOperation.GetType() + "." + _currentOperation.ToString() + ".");
                    }

                    break;


                default:
                    break;
            }


            // Any error not handled above ends the operation; CurrentOperationError expects
            // _operation to be non-null.
            CurrentOperationError(e.ErrorType, e.Message);
        }

        private void operation_ProgressUpdate(object sender, OperationProgressUpdateEventArgs e)
        {
            int progress;
            switch (_currentOperation)
            {
                case DeviceOperation.Connect:
                    if (_operation is Operations.Connect)
                    {
                        // Partial progress values from UpdateDeviceInfo nest into this operation's progress.
                        if (AutoUpdateDeviceInfo)
                            progress = (int)(e.ProgressPercent * 0.3) + 10;
                        else
                            progress = (int)(e.ProgressPercent * 0.9) + 10;
                    }
                    else
                        // Scale UpdateDeviceInfo's progress to this operation's range.
                        progress = (int)(e.ProgressPercent * 0.6) + 40;
                    break;
                
                
                case DeviceOperation.InitializeDevice:
                    // Scale UpdateDeviceInfo's progress to this operation's range.
                    progress = (int)(e.ProgressPercent * 0.5) + 50;
                    break;
                
                
                case DeviceOperation.UploadFirmware:
                    // The progress value changes with each firmware, and calculating it is a bit complicated.
                    {
                        // The start length is taken from the first stage chosen for this
                        // bootloader, so progress is measured against the longest remaining chain.
                        double maxRemainingLengthStart = _firmwareSet.GetMaxRemainingFirmwareLength(_firmwareSet.GetFirmware(_deviceInfo.BootloaderVersion.Value));
                        double maxRemainingLengthCurr = _firmwareSet.GetMaxRemainingFirmwareLength(_firmware);
                        double currFwLength = _firmware.FirmwareStream.Length;
                        // As more firmwares run on the device before this one, %InProgress increases (up to the nested %ProgressUpdate).
                        // As the related firmware request is processed in the firmware, %ProgressUpdate also increases,
                        // scaled by this firmware's share of the whole (currFwLength / maxRemainingLengthStart).
                        progress = (int)(((maxRemainingLengthStart - maxRemainingLengthCurr) * 100 + currFwLength * e.ProgressPercent) / maxRemainingLengthStart);
                    }
                    break;
                
                
                default:
                    // Any other operation passes its progress through unchanged.
                    progress = e.ProgressPercent;
                    break;
            }

            CurrentOperationProgressUpdate(progress);
        }

        #endregion


        #region Private device reconnect related methods

        private void CloseComPort()
        {
            // The event is reset before queuing, so waiters block until the pool thread has really
            // closed the port.
            _closingComPort.Reset();
            ThreadPool.QueueUserWorkItem(CloseComPortThreadPoolCallback);
        }

        private void CloseComPortThreadPoolCallback(object state)
        {
            if (_comm.IsOpen)
                _comm.ClosePort();

            _closingComPort.Set();
        }

        private void Reconnect()
        {
            ThreadPool.QueueUserWorkItem(ReconnectThreadPoolCallback);
        }

        private void ReconnectThreadPoolCallback(object state)
        {
            // The reconnect waits for any pending port close, then waits 250 ms before reopening
            // the port.
            _closingComPort.WaitOne();
            Thread.Sleep(250);
            // A reconnect never uses the device resetter.
            StartNewOperation(new Operations.Connect(_comm, null));
        }

        #endregion


        #region Private events related methods

        private void CurrentOperationSuccess()
        {
            CurrentOperationSuccess(new DeviceOperationEventArgs(_currentOperation));
        }

        private void CurrentOperationSuccess(DeviceOperationEventArgs eventArgs)
        {
            if (_operation != null)
            {
                // Disposing here also covers chained steps that were replaced without being
                // disposed.
                _operation.Dispose();
                _operation = null;
            }
            // The operation is cleared before the event is queued, so a handler sees the object as
            // idle and can start a new operation.
            _currentOperation = DeviceOperation.None;

            if (OperationSuccess != null)
            {
                if (EventReceiver != null)
                    EventReceiver.BeginInvoke(new EventDelegate(OnOperationSuccess), new object[] { eventArgs });
                else
                    ThreadPool.QueueUserWorkItem(new WaitCallback(OnOperationSuccess), eventArgs);
            }
        }

        private void OnOperationSuccess(object state)
        {
            EventHandler<DeviceOperationEventArgs> temp = OperationSuccess;
            DeviceOperationEventArgs e = (DeviceOperationEventArgs)state;

            // Delivery blocks until any pending port close finishes, so handlers see the final
            // connection state.
            _closingComPort.WaitOne();

            if (temp != null)
                temp(this, e);
        }

        private void CurrentOperationAborted()
        {
            // Unlike the success path, this has no null check; it assumes an operation is still
            // set.
            _operation.Dispose();
            _operation = null;

            // The operation is saved because the event must report it after the field is cleared.
            DeviceOperation currentOperation = _currentOperation;
            _currentOperation = DeviceOperation.None;

            if (OperationAborted != null)
            {
                DeviceOperationEventArgs eventArgs = new DeviceOperationEventArgs(currentOperation);

                if (EventReceiver != null)
                    EventReceiver.BeginInvoke(new EventDelegate(OnOperationAborted), new object[] { eventArgs });
                else
                    ThreadPool.QueueUserWorkItem(new WaitCallback(OnOperationAborted), eventArgs);
            }
        }

        private void OnOperationAborted(object state)
        {
            EventHandler<DeviceOperationEventArgs> temp = OperationAborted;
            DeviceOperationEventArgs e = (DeviceOperationEventArgs)state;

            _closingComPort.WaitOne();

            if (temp != null)
                temp(this, e);
        }

        private void CurrentOperationError(OperationErrorType error, string message)
        {
            _operation.Dispose();
            _operation = null;

            DeviceOperation currentOperation = _currentOperation;
            _currentOperation = DeviceOperation.None;

            if (OperationError != null)
            {
                DeviceOperationErrorEventArgs eventArgs = new DeviceOperationErrorEventArgs(currentOperation, error, ErrorCode.None, message);

                if (EventReceiver != null)
                    EventReceiver.BeginInvoke(new EventDelegate(OnOperationError), new object[] { eventArgs });
                else
                    ThreadPool.QueueUserWorkItem(new WaitCallback(OnOperationError), eventArgs);
            }
        }

        private void OnOperationError(object state)
        {
            EventHandler<DeviceOperationErrorEventArgs> temp = OperationError;
            DeviceOperationErrorEventArgs e = (DeviceOperationErrorEventArgs)state;

            _closingComPort.WaitOne();

            if (temp != null)
                temp(this, e);
        }

        private void CurrentOperationProgressUpdate(int progress)
        {
            if (ProgressUpdate != null)
            {
                DeviceProgressUpdateEventArgs eventArgs = new DeviceProgressUpdateEventArgs(_currentOperation, progress);

                if (EventReceiver != null)
                    EventReceiver.BeginInvoke(new EventDelegate(OnProgressUpdate), new object[] { eventArgs });
                else
                    ThreadPool.QueueUserWorkItem(new WaitCallback(OnProgressUpdate), eventArgs);
            }
        }

        /// <summary>
        /// Progress events do not wait for a port close, so they may arrive while a close is
        /// pending.
        /// </summary>
        private void OnProgressUpdate(object state)
        {
            EventHandler<DeviceProgressUpdateEventArgs> temp = ProgressUpdate;
            DeviceProgressUpdateEventArgs e = (DeviceProgressUpdateEventArgs)state;

            if (temp != null)
                temp(this, e);
        }

        #endregion


        #region IDispose

        /// <summary>
        /// Releases all resources used by this <see cref="Device"/> object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion


        #region Private common methods

        private void StartNewOperation(IOperation op)
        {
            // Only a chained stage finds the stage before it still set.
            bool chained = _operation != null;

            // Handlers are attached before Start so that events raised during start are not
            // missed.
            op.Finished += operation_Finished;
            op.Error += operation_Error;
            op.ProgressUpdate += operation_ProgressUpdate;

            // Connect steps, including reconnects, use the connect timeout, which defaults to 0.
            if (op is Operations.Connect)
                op.MinRxTimeout = MinRxTimeoutOnConnect;
            else
                op.MinRxTimeout = MinRxTimeout;

            op.MaxTxRetries = MaxTxRetries;
            op.MaxRxRetries = MaxRxRetries;

            // _operation is assigned before Start because handlers can run during Start and read
            // it.
            _operation = op;
            try
            {
                _operation.Start();
            }
            catch (Exception e)
            {
                _logger.DebugException("Exception", e);
                // A chained stage starts on the engine's thread, where nobody would catch it: its
                // request ends with the error instead (a link failure as ComPort).
                if (chained)
                {
                    CurrentOperationError(_comm.IsOpen ? OperationErrorType.Operation : OperationErrorType.ComPort, e.Message);
                    return;
                }
                _operation.Dispose();
                _operation = null;
                // When Start fails, _operation is cleared and the exception is passed to the
                // caller; _currentOperation keeps its value.
                throw;
            }
        }

        private void Dispose(bool disposing)
        {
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
                        _operation.Dispose();
                        _operation = null;
                    }

                    // Closing the event makes later waits on it throw ObjectDisposedException.
                    _closingComPort.Close();
                }

                _disposed = true;
            }
        }

        #endregion


        #region Private variables

        private delegate void EventDelegate(object state);

        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private Comm _comm;

        // Indicates a device operation is in progress.
        private IOperation _operation;
        private bool _isConnected;
        private DeviceInfo _deviceInfo;
        private bool _disposed;

        private DeviceOperation _currentOperation;

        private FirmwareSet _firmwareSet;
        private Firmware.Firmware _firmware;

        private ManualResetEvent _closingComPort;

        #endregion
    }
}
