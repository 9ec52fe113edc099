using System.Collections.ObjectModel;
using System.Windows;
using Prism.Commands;
using Prism.Mvvm;
using BridaVan.Properties;

namespace BridaVan.ViewModels
{
    /// <summary>
    /// Backs the settings dialog. The fields show the saved settings; OK stores them and Cancel
    /// discards the edits. The bootloader baud rate is also set by the main view model when a device
    /// is chosen, and takes effect at once, because the upload raises the speed to it.
    /// </summary>
    public class SettingsViewModel : BindableBase
    {
        /// <summary>
        /// One shared instance, so the dialog keeps its state between openings.
        /// </summary>
        private static SettingsViewModel _instance;

        public DelegateCommand OKCommand { get; private set; }
        public DelegateCommand CancelCommand { get; private set; }

        private Visibility _visible;
        public Visibility Visible
        {
            get { return _visible; }
            set { SetProperty(ref _visible, value); }
        }

        /// <summary>
        /// A copy taken once, so later changes to Connection.FwBaudRates do not show here.
        /// </summary>
        private ObservableCollection<Baudrate> _blBaudrates = new ObservableCollection<Baudrate>(Connection.FwBaudRates);
        public ObservableCollection<Baudrate> BlBaudrates
        {
            get { return _blBaudrates; }
            set { SetProperty(ref _blBaudrates, value); }
        }

        private string _blBaudrateInput;
        public string BlBaudrateInput
        {
            get { return _blBaudrateInput; }
            set
            {
                // Written to Settings.Default at once rather than on OK. Cancel reloads from there
                // and so does not undo it. It is saved on disk only by the next OK.
                SetProperty(ref _blBaudrateInput, value);
                // 0 (no rate chosen yet) leaves the setting as it is.
                if (int.TryParse(_blBaudrateInput, out int baudrate) && baudrate > 0)
                {
                    Settings.Default.BlBaudRate = baudrate;
                }
            }
        }

        private string _chunkSizeInput;
        public string ChunkSizeInput
        {
            get { return _chunkSizeInput; }
            set { SetProperty(ref _chunkSizeInput, value); }
        }

        private string _minTxTimeoutInput;
        public string MinTxTimeoutInput
        {
            get { return _minTxTimeoutInput; }
            set { SetProperty(ref _minTxTimeoutInput, value); }
        }

        private string _minRxTimeoutInput;
        public string MinRxTimeoutInput
        {
            get { return _minRxTimeoutInput; }
            set { SetProperty(ref _minRxTimeoutInput, value); }
        }

        private string _minRxTimeoutOnConnectInput;
        public string MinRxTimeoutOnConnectInput
        {
            get { return _minRxTimeoutOnConnectInput; }
            set { SetProperty(ref _minRxTimeoutOnConnectInput, value); }
        }

        private string _maxTxRetriesInput;
        public string MaxTxRetriesInput
        {
            get { return _maxTxRetriesInput; }
            set { SetProperty(ref _maxTxRetriesInput, value); }
        }

        private string _maxRxRetriesInput;
        public string MaxRxRetriesInput
        {
            get { return _maxRxRetriesInput; }
            set { SetProperty(ref _maxRxRetriesInput, value); }
        }

        private string _connectRetriesInput;
        public string ConnectRetriesInput
        {
            get { return _connectRetriesInput; }
            set { SetProperty(ref _connectRetriesInput, value); }
        }

        private bool _optInToBeta;
        public bool OptInToBeta
        {
            get { return _optInToBeta; }
            set { SetProperty(ref _optInToBeta, value); }
        }

        public SettingsViewModel()
        {
            OKCommand = new DelegateCommand(OK);
            CancelCommand = new DelegateCommand(Cancel);
            LoadSettings();
            Visible = Visibility.Hidden;
        }

        /// <summary>
        /// The instance is created on first call; call it from the UI thread.
        /// </summary>
        public static SettingsViewModel GetInstance()
        {
            if (_instance == null)
            {
                _instance = new SettingsViewModel();
            }

            return _instance;
        }

        private void LoadSettings()
        {
            // This reload also passes through the setter and writes the same rate back.
            BlBaudrateInput = Settings.Default.BlBaudRate.ToString();
            ChunkSizeInput = Settings.Default.ChunkSize.ToString();
            MinTxTimeoutInput = Settings.Default.MinTxTimeout.ToString();
            MinRxTimeoutInput = Settings.Default.MinRxTimeout.ToString();
            MinRxTimeoutOnConnectInput = Settings.Default.MinRxTimeoutOnConnect.ToString();
            MaxTxRetriesInput = Settings.Default.MaxTxRetries.ToString();
            MaxRxRetriesInput = Settings.Default.MaxRxRetries.ToString();
            ConnectRetriesInput = Settings.Default.ConnectRetries.ToString();
            OptInToBeta = Settings.Default.OptInToBeta;
        }

        /// <summary>
        /// A field left empty keeps its saved value.
        /// </summary>
        private void OK()
        {
            // Text that does not parse, such as "abc", also keeps the saved value. Any parsed int
            // is stored as is.
            if (int.TryParse(_chunkSizeInput, out int value)) Settings.Default.ChunkSize = value;
            if (int.TryParse(_minTxTimeoutInput, out value)) Settings.Default.MinTxTimeout = value;
            if (int.TryParse(_minRxTimeoutInput, out value)) Settings.Default.MinRxTimeout = value;
            if (int.TryParse(_minRxTimeoutOnConnectInput, out value)) Settings.Default.MinRxTimeoutOnConnect = value;
            if (int.TryParse(_maxTxRetriesInput, out value)) Settings.Default.MaxTxRetries = value;
            if (int.TryParse(_maxRxRetriesInput, out value)) Settings.Default.MaxRxRetries = value;
            if (int.TryParse(_connectRetriesInput, out value)) Settings.Default.ConnectRetries = value;
            Settings.Default.OptInToBeta = _optInToBeta;
            // This also persists a BlBaudRate set earlier by the setter or the main view model.
            Settings.Default.Save();
            // Reloading shows the stored form, so " 42 " returns as "42".
            LoadSettings();
            Visible = Visibility.Hidden;
        }

        /// <summary>
        /// Fields revert to Settings.Default, which already holds any baud rate entered.
        /// </summary>
        private void Cancel()
        {
            LoadSettings();
            Visible = Visibility.Hidden;
        }
    }
}
