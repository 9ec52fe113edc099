/*
 * Drives the main window of a firmware updater: it finds serial, FTDI and Bluetooth devices,
 * connects to one, picks a firmware release and uploads it, while mirroring progress and log
 * output into bindable properties. The selected device comes from this view model's own search, or
 * from the manual-connection and device-selection singletons through
 * DeviceSelection_PropertyChanged. The chosen firmware comes from the firmware-selection
 * singleton. The busy flags IsSearching, IsConnecting and IsUploading are shared state read by the
 * can-execute checks, and their setters refresh the commands. The usual order is search or select,
 * then connect (which identifies the device and fills in the firmware choice), then upload, which
 * ends by disconnecting.
 */
using NLog;
using Prism.Commands;
using Prism.Mvvm;
using ZenraTo;
using BridaVan.Converters;
using BridaVan.Dialogs;
using BridaVan.Services;
using BridaVan.Windows;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;

namespace BridaVan.ViewModels
{
    class MainWindowViewModel : BindableBase
    {

        #region Button Commands

        public DelegateCommand ConnectButtonCommand { get; private set; }
        public DelegateCommand ShowManualConnectionModalCommand { get; private set; }
        public DelegateCommand SearchForDeviceCommand { get; private set; }
        public DelegateCommand UploadCommand { get; private set; }
        public DelegateCommand SaveLogCommand { get; private set; }
        public DelegateCommand ShowFirmwareSelectionModalCommand { get; private set; }
        public DelegateCommand ShowSettingsModalCommand { get; private set; }
        public DelegateCommand ClearLogCommand { get; private set; }
        public DelegateCommand InfoCommand { get; private set; }

        #endregion

        private const string ConnectionIconResourcePath = "/BridaVan;component/Resources/connection.png";
        private const string DisconnectionIconResourcePath = "/BridaVan;component/Resources/disconnection.png";

        /// <summary>
        /// Chooses the RTS mode that Connect passes to the device: it is set from the manual
        /// dialog's option and cleared whenever a device comes from a search or from the selection
        /// list.
        /// </summary>
        private bool _flowControlEnabled;
        private IDataLoggerService _dataLoggerService;
        /// <summary>
        /// Captured while the field initializer runs during construction, so the view model must be
        /// created on a thread with a synchronization context; FromCurrentSynchronizationContext
        /// throws InvalidOperationException otherwise. UpdateLogWindow queues its work to this
        /// scheduler.
        /// </summary>
        private TaskScheduler _uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();

        private string _title;
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private string _deviceIdContent;
        public string DeviceIdContent
        {
            get { return _deviceIdContent; }
            set { SetProperty(ref _deviceIdContent, value); }
        }

        private string _connectImage;
        public string ConnectImage
        {
            get { return _connectImage; }
            set { SetProperty(ref _connectImage, value); }
        }


        private bool _deviceConnected;
        public bool DeviceConnected
        {
            get { return _deviceConnected; }
            // Keeps ConnectImage in step with the connection state; the icon branch runs on every
            // assignment, not only when SetProperty sees a change.
            set 
            { 
                SetProperty(ref _deviceConnected, value);
                // Set correct image
                if (_deviceConnected)
                {
                    ConnectImage = ConnectionIconResourcePath;
                }
                else
                {
                    ConnectImage = DisconnectionIconResourcePath;
                }

            }
        }

        private string _ixtaVelUpdateInputName;
        public string IxtaVelUpdateInputName
        {
            get { return _ixtaVelUpdateInputName;}
            set { SetProperty(ref _ixtaVelUpdateInputName, value); }
        }

        private IxtaVelFirmware _ixtaVelUpdateInput;
        public IxtaVelFirmware IxtaVelUpdateInput
        {
            get { return _ixtaVelUpdateInput; }
            set 
            { 
                SetProperty(ref _ixtaVelUpdateInput, value);
                // A null selection leaves IxtaVelUpdateInputName showing the previous version.
                if (_ixtaVelUpdateInput != null)
                {
                    IxtaVelUpdateInputName = _ixtaVelUpdateInput.Version;
                }
                
            }
        }

        private bool _isUploading;
        public bool IsUploading
        {
            get { return _isUploading; }
            set 
            {
                
                // The three commands re-query their can-execute checks, so buttons enable or
                // disable as soon as the flag changes.
                SetProperty(ref _isUploading, value);
                UploadCommand.RaiseCanExecuteChanged();
                ConnectButtonCommand.RaiseCanExecuteChanged();
                SearchForDeviceCommand.RaiseCanExecuteChanged();

                // CyrezaDeviceInput must not be null when this is set. The progress handler is
                // attached for the whole upload and detached when it ends. Removing a handler that
                // is not attached has no effect.
                if (value == false)
                {
                    CyrezaDeviceInput.Bootloader.ProgressUpdate -= bootloader_ProgressUpdate;
                }
                else
                {
                    CyrezaDeviceInput.Bootloader.ProgressUpdate += bootloader_ProgressUpdate;
                }
                
            }
        }

        private bool _isConnecting;
        public bool IsConnecting
        {
            get { return _isConnecting; }
            set 
            { 
                SetProperty(ref _isConnecting, value);
                UploadCommand.RaiseCanExecuteChanged();
                SearchForDeviceCommand.RaiseCanExecuteChanged();
                ConnectButtonCommand.RaiseCanExecuteChanged();
            }
        }

        private bool _isSearching;
        public bool IsSearching
        {
            get { return _isSearching; }
            set 
            { 
                SetProperty(ref _isSearching, value);
                SearchForDeviceCommand.RaiseCanExecuteChanged();
                ConnectButtonCommand.RaiseCanExecuteChanged();
            }
        }

        private bool _deviceUpToDate;
        public bool DeviceUpToDate
        {
            get { return _deviceUpToDate; }
            set 
            {
                SetProperty(ref _deviceUpToDate, value);
                
            }
        }

        /// <summary>
        /// The connect/disconnect button needs a chosen device and is disabled while a connect, an
        /// upload or a search is in progress.
        /// </summary>
        private bool CanConnectToDevice()
        {
            if (CyrezaDeviceInput == null)
            {
                return false;
            }

            if (_isConnecting || _isUploading || _isSearching)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Search is allowed when no device is chosen; with one chosen, it is blocked while that
        /// device is connected or while another search or connect runs.
        /// </summary>
        private bool CanSearchForDevice()
        {
            if (CyrezaDeviceInput == null)
            {
                return true;
            }

            if (CyrezaDeviceInput.DeviceConnected || _isSearching || _isConnecting)
            {
                return false;
            }
                      
            return true;
        }

        /// <summary>
        /// Upload needs a connected device, a chosen firmware and no upload already running;
        /// FirmwareSelectionViewModel_PropertyChanged and the busy-flag setters re-trigger this
        /// check.
        /// </summary>
        private bool CanUploadFirmware()
        {
            if (CyrezaDeviceInput == null)
            {
                return false;
            }

            if (CyrezaDeviceInput.DeviceConnected && !_isUploading && _ixtaVelUpdateInput != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// These are the fixed choices for the log level; _currentLogLevel requires the saved
        /// setting to match one of these Level strings exactly.
        /// </summary>
        private ObservableCollection<LogLevel> _logLevels = new ObservableCollection<LogLevel>()
        {
            new LogLevel() {Level = "Info"},
            new LogLevel() {Level = "Debug"},
            new LogLevel() {Level = "Trace"},
        };
        public ObservableCollection<LogLevel> LogLevels
        {
            get { return _logLevels; }
            set { SetProperty(ref _logLevels, value); }
        }

        private LogLevel _logLevelInput;
        public LogLevel LogLevelInput
        {
            get { return _logLevelInput; }
            set 
            { 
                SetProperty(ref _logLevelInput, value);

                // Requires a non-null value. The setting is saved before the logger is rebuilt, so
                // the new level is already stored when SetupLogger runs.
                Properties.Settings.Default.LogLevel = _logLevelInput.Level;
                BridaVan.Properties.Settings.Default.Save();
                
                // Update logger
                _logger = _cyrezaLogger.SetupLogger(UpdateLogWindow);
            }
        }

        private string _firmwareUploadTextContent;
        public string FirmwareUploadTextContent
        {
            get { return _firmwareUploadTextContent; }
            set { SetProperty(ref _firmwareUploadTextContent, value); }
        }

        private ObservableCollection<CyrezaDevice> _connectedCyrezaDevices = new ObservableCollection<CyrezaDevice>();
        public ObservableCollection<CyrezaDevice> ConnectedCyrezaDevices
        {
            get { return _connectedCyrezaDevices; }
            set { SetProperty(ref _connectedCyrezaDevices, value); }
        }

        private string _deviceName;
        public string DeviceName
        {
            get { return _deviceName; }
            set { SetProperty(ref _deviceName, value); }
        }

        private CyrezaDevice _cyrezaDeviceInput;
        public CyrezaDevice CyrezaDeviceInput
        {
            get { return _cyrezaDeviceInput; }
            set 
            {
                
                // A different device clears the chosen firmware before the new device is stored;
                // reassigning the same instance, as Connect does, keeps the firmware choice.
                if (value != _cyrezaDeviceInput)
                {
                    IxtaVelUpdateInput = null;
                }
                SetProperty(ref _cyrezaDeviceInput, value);
                
                // Only a non-null device updates the name and the settings dialog's bootloader
                // baud rate; setting null leaves both as they were.
                if (_cyrezaDeviceInput != null)
                {
                    // Update Name field text
                    DeviceName = _cyrezaDeviceInput.DeviceName ?? _cyrezaDeviceInput.ComPort;

                    // Set default bootloader baudrate
                    SettingsViewModel.GetInstance().BlBaudrateInput = CyrezaDeviceInput.PreferredBaudrate.ToString();
                }
                
                // This is raised explicitly because SetProperty stays silent when the same
                // instance is reassigned; it lets Connect refresh bindings by assigning the device
                // to itself.
                RaisePropertyChanged(nameof(CyrezaDeviceInput));
                ConnectButtonCommand.RaiseCanExecuteChanged();
            }
        }

        private CyrezaLogger _cyrezaLogger = new CyrezaLogger();

        private ObservableCollection<string> _logWindowContent = new ObservableCollection<string>();
        /// <summary>
        /// Built on each read by joining the lines with "\n", so ["a","b"] gives "a\nb". A change
        /// notice for it is raised only when LogWindowLines is replaced, not when lines are added
        /// to the collection.
        /// </summary>
        public string LogWindowContent
        {
            get { return string.Join("\n", LogWindowLines); }
        }

        public ObservableCollection<string> LogWindowLines
        {
            get { return _logWindowContent; }
            set { SetProperty(ref _logWindowContent, value); RaisePropertyChanged(nameof(LogWindowContent)); }
        }

        /// <summary>
        /// This is the callback handed to SetupLogger. Each entry is queued to _uiScheduler, so the
        /// data logger service is touched only on the thread that created this view model,
        /// whichever thread produced the entry.
        /// </summary>
        private void UpdateLogWindow(string content)
        {
            // Call add
            Task.Factory.StartNew(() =>
            {
                _dataLoggerService.Add(content);
            }, CancellationToken.None, TaskCreationOptions.None, _uiScheduler);
           

            
        }
        /// <summary>
        /// Looks up the entry in _logLevels whose Level equals the saved setting and returns that
        /// stored instance, not the temporary one it builds. First throws InvalidOperationException
        /// if the saved string is none of Info, Debug or Trace.
        /// </summary>
        private LogLevel _currentLogLevel
        {
            get
            {
                LogLevel ret = new LogLevel()
                {
                    Level = BridaVan.Properties.Settings.Default.LogLevel
                };

                return _logLevels.Where(x => x.Level == ret.Level).First();
            }
        }


        /// <summary>
        /// startStopUploadAnimation is kept only inside the upload command, which calls it with
        /// true when an upload starts and with false when it ends.
        /// </summary>
        public MainWindowViewModel(IDataLoggerService dataLoggerService, Action<bool> startStopUploadAnimation)
        {
            _dataLoggerService = dataLoggerService;

            // Initialize logger
            _logger = _cyrezaLogger.SetupLogger(UpdateLogWindow);

            // Assigned to the field rather than the property, so startup neither saves the setting
            // nor rebuilds the logger a second time.
            _logLevelInput = _logLevels.Where(x => x.Level == _currentLogLevel.Level).First();

            // Both device dialogs share one handler, which tells them apart by sender type; the
            // singletons keep a reference to this view model through these subscriptions.
            ManualConnectionViewModel.GetInstance().PropertyChanged += DeviceSelection_PropertyChanged;
            DeviceSelectionViewModel.GetInstance().PropertyChanged += DeviceSelection_PropertyChanged;
            FirmwareSelectionViewModel.GetInstance().PropertyChanged += FirmwareSelectionViewModel_PropertyChanged;

            // Buttons
            UploadCommand = new DelegateCommand(async () => await UploadFirmware(startStopUploadAnimation), CanUploadFirmware);
            SaveLogCommand = new DelegateCommand(SaveLog);
            SearchForDeviceCommand = new DelegateCommand(async () => await SearchForDevice(), CanSearchForDevice);
            ConnectButtonCommand = new DelegateCommand(async () => await ConnectDisconnectHandler(), CanConnectToDevice);
            ShowManualConnectionModalCommand = new DelegateCommand(ShowManualConnectionModal);
            ShowFirmwareSelectionModalCommand = new DelegateCommand(ShowFirmwareSelectionModal);
            ShowSettingsModalCommand = new DelegateCommand(ShowSettingsModal);
            ClearLogCommand = new DelegateCommand(ClearLog);
            InfoCommand = new DelegateCommand(DisplayDeviceInfo);
            ConnectImage = DisconnectionIconResourcePath;
            Title = $"IxtaVel Firmware Updater - {Assembly.GetEntryAssembly().GetName().Version.ToString()}";
        }

        /// <summary>
        /// With zero results it only logs. With exactly one, that device is selected and flow
        /// control is turned off. With two or more, a copy of the list goes to the selection
        /// dialog, whose choice later arrives through DeviceSelection_PropertyChanged. IsSearching
        /// stays true across the await, so search and connect remain disabled.
        /// </summary>
        private async Task SearchForDevice()
        {
            IsSearching = true;
            await RefreshComPortListAsync();

            // Do nothing if zero available com ports
            if (_connectedCyrezaDevices.Count == 0)
            {
                _logger.Info("No com ports available");
            }
            // Automatically select if one available com port
            else if (_connectedCyrezaDevices.Count == 1)
            {
                CyrezaDeviceInput = _connectedCyrezaDevices[0];
                _flowControlEnabled = false;
            }
            // Display dialog for multiple com ports
            else
            {
                DeviceSelectionViewModel.GetInstance().ConnectedCyrezaDevices = new ObservableCollection<CyrezaDevice>(_connectedCyrezaDevices);
                ShowDeviceSelectionModal();
            }
            IsSearching = false;
        }

        /// <summary>
        /// Toggles the connection and requires a non-null CyrezaDeviceInput, which
        /// CanConnectToDevice ensures for the button. A connected device is disconnected; otherwise
        /// Connect runs and the outcome is sorted into failed, unidentified or ready.
        /// </summary>
        private async Task ConnectDisconnectHandler()
        {
            if (CyrezaDeviceInput.DeviceConnected)
            {
                await Disconnect();
            }
            else
            {
                // The icon animation runs on a pool thread and is cancelled only after the result
                // has been handled; the result's icon is set again once it has stopped.
                IsConnecting = true;

                // Create a connection animation on a separate thread
                CancellationTokenSource tokenSource = new CancellationTokenSource();
                CancellationToken ct = tokenSource.Token;

                Task animation = Task.Run(() => ConnectAnimation(ct));

                await Connect();

                // Handle not connected
                if (!CyrezaDeviceInput.DeviceConnected)
                {
                    MessageBox.Show("Unable to connect to device. See log for more info.");
                    DeviceConnected = false;
                }
                // Unable to identify device
                else if (!ushort.TryParse(CyrezaDeviceInput.DeviceInfo.ID.Value.ToString("X"), out ushort deviceId))
                {
                    // The ID is formatted as hex and that text is parsed as a decimal ushort. ID
                    // 0x1234 gives "1234" and deviceId 1234, while 0x12AB gives "12AB", which
                    // fails to parse and lands here; the device is disconnected and deselected.
                    MessageBox.Show("Could not identify device");
                    await Disconnect();
                    CyrezaDeviceInput = null;
                    DeviceConnected = false;
                }
                // Connected and identified
                else
                {
                    // deviceId, the hex-as-decimal value, decides which updates the firmware
                    // dialog lists; ValidateLatestFirmware then reads that dialog's state.
                    await FirmwareSelectionViewModel.GetInstance().RefreshUpdates(deviceId);

                    IxtaVelFirmware latestFirmware = ValidateLatestFirmware();

                    // A firmware the user already chose for this device is kept; the dialog's
                    // selection only fills an empty choice.
                    if (_ixtaVelUpdateInput == null)
                    {
                        IxtaVelUpdateInput = latestFirmware;
                    }

                    DeviceConnected = true;
                }

                // Abort animation, wait for its last flip, then show the result's icon again
                tokenSource.Cancel();
                await animation;
                // Reassigning the current value raises no change notice, yet the setter's icon
                // branch overwrites the animation's last frame.
                DeviceConnected = _deviceConnected;

            }

            IsConnecting = false;
        }

        /// <summary>
        /// Alternates the two icons every 500 ms on a pool thread, starting with the disconnection
        /// icon. Cancellation is checked once per loop, so stopping can take up to about 500 ms
        /// after Cancel.
        /// </summary>
        private void ConnectAnimation(CancellationToken ct)
        {
            bool swap = false;
            while (true)
            {
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                if (swap)
                {
                    ConnectImage = ConnectionIconResourcePath;
                    swap = false;
                }
                else
                {
                    ConnectImage = DisconnectionIconResourcePath;
                    swap = true;
                }

                Task.Delay(500).Wait();
            }
        }

        /// <summary>
        /// Requires a non-null CyrezaDeviceInput. Every failure path returns without throwing, so
        /// the caller learns the result only from CyrezaDeviceInput.DeviceConnected.
        /// </summary>
        private async Task Connect()
        {
            CyrezaDeviceInput.Dispose();

            // A manual connection with flow control ticked gets FlowControlRtsCts; any device
            // picked from a search or the selection list gets Disable.
            CommRtsControl rts = _flowControlEnabled ? CommRtsControl.FlowControlRtsCts : CommRtsControl.Disable;

            _logger.Info("Connecting to device");
            // Manually connect if no device name for connection type
            if (string.IsNullOrEmpty(_cyrezaDeviceInput.DeviceName))
            {
                // A device with no name connects by its COM port at PreferredBaudrate.
                await CyrezaDeviceInput.ManuallyConnectToDeviceAsync(_cyrezaDeviceInput.ComPort, _cyrezaDeviceInput.PreferredBaudrate, rts);

                if (CyrezaDeviceInput.DeviceConnected)
                {
                    // The self-assignment reruns the setter, refreshing DeviceName and the
                    // bootloader baud rate from the now-connected device; the firmware choice
                    // survives because the instance is the same.
                    CyrezaDeviceInput = CyrezaDeviceInput;
                }
                else
                {
                    // A failed manual connect skips the device-info validation below.
                    return;
                }
            }
            else
            {
                try
                {
                    // Every catch below logs and returns. All of them except the access-denied
                    // case also dispose the device.
                    await _cyrezaDeviceInput.ConnectToDeviceAsync(rts);
                }
                catch (OperationErrorException e)
                {
                    CyrezaDeviceInput.DisposeDevice();
                    _logger.Error(e, "Error connecting to device. " + e.Message);
                    return;
                }
                catch (StreamException e)
                {
                    CyrezaDeviceInput.DisposeDevice();
                    _logger.Error(e, "Stream Error");
                    return;
                }
                catch (UnauthorizedAccessException)
                {
                    string device = !string.IsNullOrEmpty(_cyrezaDeviceInput.DeviceName) ? _cyrezaDeviceInput.DeviceName : _cyrezaDeviceInput.ComPort;
                    // This device can occur when attempting to connect to an in use com 
                    // port or to a com port that was previously connected to but then removed
                    string msg = string.Format("Unable to connect to {0}. {0} may be in use.", device);
                    _logger.Info(msg);
                    return;
                }
                catch (Exception e)
                {
                    // Dispose of device if some exception
                    CyrezaDeviceInput.DisposeDevice();
                    _logger.Error(e, "Exception: " + e.Message);
                    return;
                }
            }

            // A validation failure is only logged: DeviceIdContent keeps its old text, and the
            // caller still judges the outcome by DeviceConnected alone.
            if (!CyrezaDeviceInput.ValidateDeviceInfo())
            {
                _logger.Info("Unable to validate device info");
            }
            else
            {
                // The ID appears in hex, so 0x1A2B is shown as "1A2B".
                DeviceIdContent = $"CyrezaDeviceInput ID: {CyrezaDeviceInput.DeviceInfo.ID.Value:X}";
            }
        }

        /// <summary>
        /// Never throws: a failed DisconnectDevice is logged and the device is marked disconnected
        /// by hand. Either way the view's DeviceConnected ends false and the disconnect is logged.
        /// </summary>
        private async Task Disconnect()
        {
            try
            {
                await CyrezaDeviceInput.DisconnectDevice();
            }
            catch (Exception)
            {
                CyrezaDeviceInput.DeviceConnected = false;
                _logger.Error("Communication error");
            }
            DeviceConnected = false;
            _logger.Info("CyrezaDeviceInput disconnected");
        }

        /// <summary>
        /// Compares the firmware dialog's current selection with the device's firmware version as
        /// strings: a selected "1.4" against a device version that prints "1.4" sets DeviceUpToDate
        /// true. It returns that selection, whether or not it matches.
        /// </summary>
        private IxtaVelFirmware ValidateLatestFirmware()
        {
            FirmwareSelectionViewModel vm = FirmwareSelectionViewModel.GetInstance();
            if (vm.IxtaVelUpdates != null && vm.IxtaVelUpdates.Count > 0)
            {
                try
                {
                    if (vm.IxtaVelUpdateInput.Version == CyrezaDeviceInput.DeviceInfo.FwInfo.Value.Version.ToString())
                    {
                        DeviceUpToDate = true;
                    }
                    else
                    {
                        DeviceUpToDate = false;
                    }

                    return vm.IxtaVelUpdateInput;
                }
                catch (NullReferenceException)
                {
                }
            }
            else
            {
                _logger.Info("No firmware available");
            }
            // Reached when the dialog lists no updates, or when a NullReferenceException was
            // swallowed because vm.IxtaVelUpdateInput or the device's DeviceInfo is null;
            // DeviceUpToDate is then left as it was.
            return null;
        }

        /// <summary>
        /// Downloads and then uploads the chosen firmware; an exception from either step is logged
        /// and the same wind-down follows. IsUploading is set first, so the progress handler is
        /// attached before the bootloader reports. It is cleared only after Disconnect, so connect
        /// and upload stay disabled until the device is released.
        /// </summary>
        private async Task UploadFirmware(Action<bool> startStopAnimation)
        {

            FirmwareUploadSession uploadSession = new FirmwareUploadSession(_logger);
            
            IsUploading = true;
            // Cleared up front; only ValidateLatestFirmware, on a later connect, can set it true
            // again.
            DeviceUpToDate = false;

            startStopAnimation(true);

            try
            {
                // Update firmware
                ushort deviceId = ushort.Parse(CyrezaDeviceInput.DeviceInfo.ID.Value.ToString("X"));
                // This uses the same hex-as-decimal ID as connecting, so an ID containing hex
                // letters throws FormatException here and the catch logs it. Download completes
                // before the upload reads FirmwareFilePath.
                await FirmwareSelectionViewModel.GetInstance().api.Download(_ixtaVelUpdateInput, deviceId);
                await uploadSession.UploadFirmware(_ixtaVelUpdateInput.FirmwareFilePath, CyrezaDeviceInput);
            }
            catch (Exception e)
            {
                // A failed download or upload is logged, and the steps below still end the upload.
                _logger.Error(e, "Error uploading firmware: " + e.Message);
            }

            // Any progress text other than exactly "Updated", such as "Updating... 100%", is
            // cleared.
            if (FirmwareUploadTextContent != "Updated")
            {
                FirmwareUploadTextContent = "";
            }

            startStopAnimation(false);

            await Disconnect();
            IsUploading = false;
        }

        /// <summary>
        /// Does nothing when no device was ever chosen; exceptions from DisconnectDevice reach the
        /// awaiting caller.
        /// </summary>
        public async Task Exit()
        {
            if (CyrezaDeviceInput == null)
                return;

            await CyrezaDeviceInput.DisconnectDevice();
        }


        private void ClearLog()
        {
            _dataLoggerService.ClearLog();
        }

        /// <summary>
        /// Opens a modeless window owned by the main window and centred on it; a device must be
        /// chosen.
        /// </summary>
        private void DisplayDeviceInfo()
        {
            var dialog = new DeviceInfoWindow(new DisplayedDeviceInfoViewModel(CyrezaDeviceInput.DeviceInfo))
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            dialog.Show();
        }

        /// <summary>
        /// Picks the dialog's start folder: the saved log directory if it still exists, otherwise
        /// the app's folder, or Documents when a probe file cannot be created there. After a save
        /// the chosen folder is remembered, stored as empty when it is the app folder so later
        /// saves fall back there.
        /// </summary>
        private void SaveLog()
        {
            string filePath = Properties.Settings.Default.LogFilesDirectory;
            string appDirPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            if (string.IsNullOrEmpty(filePath) || !Directory.Exists(filePath))
            {
                filePath = appDirPath;
            }
            try
            {
                // check if can write in the same folder as the .exe
                string testFilePath = Path.Combine(filePath, Path.GetRandomFileName());
                // The random name avoids clashing with existing files, and the probe is deleted
                // straight away.
                using (FileStream fs = File.Create(testFilePath))
                { };
                File.Delete(testFilePath);
            }
            catch (UnauthorizedAccessException)
            {
                // if we can't write there, get a new filepath
                filePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }

            // Create file dialog
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.InitialDirectory = filePath;
            // The default name stamps the current local time in yyyyMMddHHmm form.
            saveFileDialog.FileName = string.Format("stnfwupdater-{0:yyyyMMddHHmm}.log", DateTime.Now);
            saveFileDialog.Filter = "Log Files (*.log)|*.log|All Files (*.*)|*.*";
            saveFileDialog.RestoreDirectory = true;
            saveFileDialog.OverwritePrompt = true;

            // ShowDialog returns bool?, so only an explicit true from the Save button proceeds.
            if (saveFileDialog.ShowDialog() == true)
            {
                // Save file
                try
                {
                    using (FileStream fs = File.Create(saveFileDialog.FileName))
                    {
                        // SaveLog writes into the open stream, and the stream is disposed after
                        // the settings update at the end of this block.
                        _dataLoggerService.SaveLog(fs);
                        // update user settings
                        string lastFileDirectory = Path.GetDirectoryName(saveFileDialog.FileName);
                        if (lastFileDirectory == appDirPath)
                        {
                            Properties.Settings.Default.LogFilesDirectory = String.Empty;
                        }
                        else
                        {
                            Properties.Settings.Default.LogFilesDirectory = lastFileDirectory;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Failures creating or writing the file are logged, not shown, and the
                    // remembered folder is left unchanged.
                    _logger.Error(e, "Error saving log file: " + e.Message);
                }
            }
        }
        
        /// <summary>
        /// The queries run one after another. The list holds Bluetooth COM ports, then FTDI ports,
        /// then Bluetooth LE devices, and replaces ConnectedCyrezaDevices with a new collection.
        /// </summary>
        private async Task RefreshComPortListAsync()
        {
            _logger.Info("Getting available com ports");

            // Build CyrezaDevice list
            IEnumerable<CyrezaDevice> availableComPorts = await DeviceQuery.GetBluetoothComPortsAsync();
            List<CyrezaDevice> availableFtdiDevices = await DeviceQuery.GetFtdiComPortsAsync();
            IEnumerable<CyrezaDevice> available = availableComPorts.Concat(availableFtdiDevices);
            List<CyrezaDevice> availableBluetoothLE = await DeviceQuery.GetBluetoothLEDevicesAsync();
            ConnectedCyrezaDevices = new ObservableCollection<CyrezaDevice>(available.Concat(availableBluetoothLE));
        }

        /// <summary>
        /// nameof(vm.DeviceSelected) is just "DeviceSelected", so it matches either sender; the
        /// sender's runtime type name decides where the device is read from. Other property names
        /// and other sender types are ignored.
        /// </summary>
        private void DeviceSelection_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ManualConnectionViewModel vm = ManualConnectionViewModel.GetInstance();

            if (e.PropertyName == nameof(vm.DeviceSelected))
            {
                string type = sender.GetType().Name;
                switch (type)
                {
                    case "ManualConnectionViewModel":
                        CyrezaDeviceInput = vm.DeviceInput;
                        // The manual dialog's flow-control option is honoured, while devices
                        // picked from the list always connect without it.
                        _flowControlEnabled = vm.FlowControlEnabled;
                        break;
                    case "DeviceSelectionViewModel":
                        CyrezaDeviceInput = DeviceSelectionViewModel.GetInstance().DeviceInput;
                        _flowControlEnabled = false;
                        break;
                }
            }
        }

        private void FirmwareSelectionViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            FirmwareSelectionViewModel vm = FirmwareSelectionViewModel.GetInstance();

            // Acts only when UpdateSelected is true at the time of the notice.
            if (e.PropertyName == nameof(vm.UpdateSelected) && vm.UpdateSelected)
            {
                IxtaVelUpdateInput = vm.IxtaVelUpdateInput;
                UploadCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Attached only while IsUploading is true. Each report overwrites the progress text, for
        /// example "Updating... 42%", and a report of exactly 100 shows a message with the chosen
        /// firmware's version name.
        /// </summary>
        private void bootloader_ProgressUpdate(object sender, OperationProgressUpdateEventArgs e)
        {
            FirmwareUploadTextContent = $"Updating... {e.ProgressPercent}%";

            if (e.ProgressPercent == 100)
            {
                MessageBox.Show("Device updated to " + _ixtaVelUpdateInputName);
            }
        }

        private void ShowManualConnectionModal()
        {
            ManualConnectionViewModel.GetInstance().Visible = Visibility.Visible;
        }
        
        private void ShowDeviceSelectionModal()
        {
            DeviceSelectionViewModel.GetInstance().Visible = Visibility.Visible;
        }

        private void ShowFirmwareSelectionModal()
        {
            ushort.TryParse(CyrezaDeviceInput?.DeviceInfo?.ID.Value.ToString("X"), out ushort deviceId);
            
            FirmwareSelectionViewModel.GetInstance().Visible = Visibility.Visible;
        }

        private void ShowSettingsModal()
        {
            SettingsViewModel.GetInstance().Visible = Visibility.Visible;
        }


        #region - Logging - 
        /// <summary>
        /// Assigned in the constructor and replaced on each LogLevelInput change; the methods here
        /// always read the current instance.
        /// </summary>
        public Logger _logger;
        #endregion
    }
}
