/*
 * Backs a firmware picker panel and an overlay for entering a private key. RefreshUpdates asks
 * IxtaVelAPI for the firmware of the given or remembered device and fills IxtaVelUpdates. OK,
 * Cancel and the file browse all hide the panel, and the browse also fills the selected entry from
 * a local .bin file. While the key overlay is visible, ActiveWindow disables the panel's commands
 * through CanExecute. Each time the overlay is shown or hidden, UpdateCanExecutes makes bound
 * controls check those commands again. Confirming a key runs one lookup for the last device and
 * then clears the key.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using NLog;
using Prism.Mvvm;
using BridaVan.Properties;
using Prism.Commands;

namespace BridaVan.ViewModels
{
    public class FirmwareSelectionViewModel : BindableBase
    {
        public Visibility PrivateKeyWindowVisibility
        {
            get { return _privateKeyWindowVisibility; }
            set { SetProperty(ref _privateKeyWindowVisibility, value); }
        }
        /// <summary>
        /// RefreshUpdates uses this client for every lookup.
        /// </summary>
        public IxtaVelAPI api = new IxtaVelAPI();
        private Visibility _privateKeyWindowVisibility = Visibility.Hidden;
        private Logger _logger = LogManager.GetCurrentClassLogger();
        private static FirmwareSelectionViewModel _instance;
        /// <summary>
        /// Empty means no private lookup. PrivateViewOk and PrivateViewCancel both reset it to
        /// empty.
        /// </summary>
        private string _privateKey = "";
        /// <summary>
        /// Zero means no device has been looked up yet. A non-zero value lets RefreshUpdates(0),
        /// from the refresh button or the key overlay, repeat the lookup for that device.
        /// </summary>
        private ushort _lastConnectedId;
        private bool _isSearching;
        private bool _firmwareAvailable;
        private string _fwFileInput;
        private Visibility _visible;
        private ObservableCollection<IxtaVelFirmware> _ixtaVelUpdates = new ObservableCollection<IxtaVelFirmware>();
        /// <summary>
        /// Starts as an empty firmware object, so FWFileBrowse can fill in a path before any list
        /// has been loaded.
        /// </summary>
        private IxtaVelFirmware _ixtaVelUpdateInput = new IxtaVelFirmware();
        private bool _updateSelected;

        public FirmwareSelectionViewModel()
        {
            // These five commands use ActiveWindow as their CanExecute, so the key overlay blocks
            // them while it is open.
            OKCommand = new DelegateCommand(OK, ActiveWindow);
            CancelCommand = new DelegateCommand(Cancel, ActiveWindow);
            FwFileBrowseCommand = new DelegateCommand(FWFileBrowse, ActiveWindow);
            // The command does not await the lambda, so IsSearching is the only sign that a
            // refresh is still running.
            RefreshUpdatesCommand = new DelegateCommand(async () => await RefreshUpdates(0), ActiveWindow);
            ShowPrivateKeyWindowCommand = new DelegateCommand(ShowPrivateKeyWindow, ActiveWindow);
            // The overlay's own commands have no CanExecute, so they stay usable while the overlay
            // blocks the rest.
            PrivateViewOkCommand = new DelegateCommand(async () => await PrivateViewOk());
            PrivateViewCancelCommand = new DelegateCommand(PrivateViewCancel);
            Visible = Visibility.Hidden;
        }
        public DelegateCommand OKCommand { get; private set; }

        public DelegateCommand CancelCommand { get; private set; }

        public DelegateCommand FwFileBrowseCommand { get; private set; }

        public DelegateCommand RefreshUpdatesCommand { get; private set; }
        public DelegateCommand ShowPrivateKeyWindowCommand { get; private set; }

        public DelegateCommand PrivateViewOkCommand { get; private set; }

        public DelegateCommand PrivateViewCancelCommand { get; private set; }

        public string PrivateKey
        {
            get { return _privateKey; }
            set { SetProperty(ref _privateKey, value); }
        }
        public bool IsSearching
        {
            get { return _isSearching; }
            set { SetProperty(ref _isSearching, value); }
        }

        public static FirmwareSelectionViewModel GetInstance()
        {
            if (_instance == null)
            {
                _instance = new FirmwareSelectionViewModel();
            }

            return _instance;
        }

        public bool FirmwareAvailable
        {
            get { return _firmwareAvailable; }
            set { SetProperty(ref _firmwareAvailable, value); }
        }

        public string FwFileInput
        {
            get { return _fwFileInput; }
            set { SetProperty(ref _fwFileInput, value); }
        }

        public Visibility Visible
        {
            get { return _visible; }
            set { SetProperty(ref _visible, value); }
        }

        public bool UpdateSelected
        {
            get { return _updateSelected; }
            set { SetProperty(ref _updateSelected, value); }
        }

        public ObservableCollection<IxtaVelFirmware> IxtaVelUpdates
        {
            get { return _ixtaVelUpdates; }
            set
            {
                SetProperty(ref _ixtaVelUpdates, value);
                // An empty collection leaves FirmwareAvailable unchanged, so once it is true it
                // stays true.
                if (_ixtaVelUpdates.Count > 0)
                {
                    FirmwareAvailable = true;
                }
            }
        }

        /// <summary>
        /// An ID of 0 means the last requested device; with none requested yet, the list is only
        /// cleared. Stable releases come first, then beta releases if the user opted in, then
        /// private-key releases. Only entries with a URL are kept, and the first one is preselected.
        /// </summary>
        public async Task RefreshUpdates(ushort deviceID = 0)
        {
            IsSearching = true;
            IxtaVelUpdates.Clear();
            if (deviceID == 0)
            {
                if (_lastConnectedId != 0)
                {
                    // The inner call clears the list again, does the lookup and resets
                    // IsSearching, so the outer call only returns.
                    await RefreshUpdates(_lastConnectedId);
                }
                IsSearching = false;
                return;
            }

            _logger.Info("Getting available firwmare for: " + deviceID);
            // The ID is remembered before the network call, so later refreshes target this device
            // even if this lookup fails.
            _lastConnectedId = deviceID;
            try
            {
                if (await api.HasUpdates(deviceID))
                {
                    // An ArgumentNullException while building the list is logged and leaves the
                    // list as cleared above.
                    try
                    {
                        var updates = await api.GetStableUpdates(deviceID);
                        var firmware = new List<IxtaVelFirmware>(updates);
                        if (Settings.Default.OptInToBeta)
                        {
                            foreach (var firmwareUpdate in await api.GetBetaUpdates(deviceID))
                            {
                                firmware.Add(firmwareUpdate);
                            }
                        }
                        if (!string.IsNullOrEmpty(_privateKey))
                        {
                            _logger.Info("Getting firmware for private key");
                            var privateUpdates = await api.GetPrivateUpdates(_privateKey, deviceID);
                            if (privateUpdates.Any())
                            {
                                foreach (var firmwareUpdate in privateUpdates)
                                {
                                    firmware.Add(firmwareUpdate);
                                }
                            }
                            else
                            {
                                _logger.Info("Could not retrieve firmware for this device with private key");
                                // Stable and beta entries found so far are still listed. Only the
                                // private part is missing.
                                MessageBox.Show("Could not retrieve firmware for this device with private key: " + _privateKey);
                            }
                        }

                        foreach (var firmwareUpdate in firmware)
                        {
                            // Entries without a download URL are dropped. For example, three
                            // stable entries with one empty URL give two listed entries.
                            if (!string.IsNullOrEmpty(firmwareUpdate.URL))
                            {
                                IxtaVelUpdates.Add(firmwareUpdate);
                            }
                        }

                        // Setting the property raises a change notification for bindings that hold
                        // the old collection, and it sets FirmwareAvailable when entries remain.
                        // The repeated URL filter keeps the same entries the loop added.
                        IxtaVelUpdates =
                            new ObservableCollection<IxtaVelFirmware>(IxtaVelUpdates.Where(x => !string.IsNullOrEmpty(x.URL)).ToList());

                        // Because of the append order, the first entry is a stable release
                        // whenever one exists. With no entry left, the selection is kept.
                        if (_ixtaVelUpdates.Count > 0)
                        {
                            IxtaVelUpdateInput = _ixtaVelUpdates[0];
                        }
                    }
                    catch (ArgumentNullException e)
                    {
                        _logger.Error(e, "Could not get updates for: " + deviceID);
                    }
                }
                else
                {
                    _logger.Info("Could not get updates for: " + deviceID);
                }
            }
            catch (HttpRequestException)
            {
                // Any HttpRequestException from HasUpdates or the update queries ends up here. The
                // list stays in whatever state it had reached, and IsSearching is reset below.
                MessageBox.Show("Unable to get firmware");
            }

            IsSearching = false;
        }
        public IxtaVelFirmware IxtaVelUpdateInput
        {
            get { return _ixtaVelUpdateInput; }
            set { SetProperty(ref _ixtaVelUpdateInput, value); }
        }

        /// <summary>
        /// UpdateSelected is raised to true while the panel is still visible, then drops to false
        /// after the panel is hidden, so subscribers see a true-then-false pulse.
        /// </summary>
        private void OK()
        {
            UpdateSelected = true;
            Visible = Visibility.Hidden;
            UpdateSelected = false;
        }

        private void Cancel()
        {
            Visible = Visibility.Hidden;
        }

        /// <summary>
        /// The chosen file is written into whatever object is selected, so a list entry picked
        /// earlier is changed in place.
        /// </summary>
        private void FWFileBrowse()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = @"Bin files (.bin)| *.bin";
            // Falls back to IxtaVelAPI.FirmwareUpdatesPath until a file has been chosen once.
            // After that, the chosen folder is saved for next time.
            openFileDialog.InitialDirectory = string.IsNullOrEmpty(Settings.Default.DefaultDirectory)
                ? IxtaVelAPI.FirmwareUpdatesPath
                : Settings.Default.DefaultDirectory;
            if (openFileDialog.ShowDialog() == true)
            {
                IxtaVelUpdateInput.FirmwareFilePath = openFileDialog.FileName;
                Settings.Default.DefaultDirectory = Path.GetDirectoryName(_ixtaVelUpdateInput.FirmwareFilePath);
                Settings.Default.Save();
                IxtaVelUpdateInput.Version = _ixtaVelUpdateInput.FirmwareFilePath.Split('\\').Last();
                // A successful pick also confirms the selection, just as pressing OK would.
                OK();
            }
        }

        /// <summary>
        /// The overlay is hidden first so the panel's commands are enabled again. The key stays set
        /// during the lookup for the last device and is cleared afterwards. If no device has been
        /// looked up yet, the list is only cleared and the key is discarded.
        /// </summary>
        private async Task PrivateViewOk()
        {
            HidePrivateKeyView();
            await RefreshUpdates(0);
            PrivateKey = "";
        }
        private void PrivateViewCancel()
        {
            // Clearing the key means a cancelled entry never reaches a later refresh.
            PrivateKey = "";
            HidePrivateKeyView();
        }

        private void ShowPrivateKeyWindow()
        {
            PrivateKeyWindowVisibility = Visibility.Visible;
            UpdateCanExecutes();
        }

        private void HidePrivateKeyView()
        {
            PrivateKeyWindowVisibility = Visibility.Hidden;
            UpdateCanExecutes();
        }

        /// <summary>
        /// These are the five commands gated by ActiveWindow. The overlay's commands have no
        /// CanExecute, so they need no refresh.
        /// </summary>
        private void UpdateCanExecutes()
        {
            OKCommand.RaiseCanExecuteChanged();
            CancelCommand.RaiseCanExecuteChanged();
            FwFileBrowseCommand.RaiseCanExecuteChanged();
            RefreshUpdatesCommand.RaiseCanExecuteChanged();
            ShowPrivateKeyWindowCommand.RaiseCanExecuteChanged();
        }

        private bool ActiveWindow()
        {
            // Both Hidden and Collapsed count as inactive, so the panel's commands are enabled
            // unless the overlay is exactly Visible.
            return _privateKeyWindowVisibility != Visibility.Visible;
        }
    }
}
