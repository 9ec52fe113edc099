/*
 * Backs the manual-connection dialog, shared through a lazily created singleton: it lists COM
 * ports, baud rates and a flow-control option, and turns the user's pick into a CyrezaDevice.
 * Setting Visible while no port is chosen starts a background port refresh. OK builds DeviceInput,
 * hides the dialog and raises DeviceSelected true and then false, so each press sends change
 * notices that listeners such as the main window's handler act on.
 */
using Prism.Commands;
using Prism.Mvvm;
using BridaVan.Converters;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;

namespace BridaVan.ViewModels
{
    public class ManualConnectionViewModel : BindableBase
    {
        private static ManualConnectionViewModel _instance;

        public DelegateCommand OKCommand { get; private set; }
        public DelegateCommand CancelCommand { get; private set; }
        public DelegateCommand RefreshComPortsCommand { get; private set; }

        private Visibility _visible;
        public Visibility Visible
        {
            get { return _visible; }
            set
            {
                // Runs on every set, including the Hidden assignment in the constructor, so a
                // refresh starts as soon as the instance is created; the task is not awaited.
                if (ComPortInput == null)
                {
                    Task.Run(() => RefreshComPortListAsync());
                }
                SetProperty(ref _visible, value);
            }
        }

        private bool _flowControlEnabled;
        public bool FlowControlEnabled
        {
            get { return _flowControlEnabled; }
            set { SetProperty(ref _flowControlEnabled, value); }
        }

        private CyrezaDevice _deviceInput;
        public CyrezaDevice DeviceInput
        {
            get { return _deviceInput; }
            set { SetProperty(ref _deviceInput, value); }
        }

        private bool _deviceSelected;
        public bool DeviceSelected
        {
            get { return _deviceSelected; }
            set { SetProperty(ref _deviceSelected, value); }
        }

        private string _fwBaudRateInput;
        public string FWBaudRateInput
        {
            get { return _fwBaudRateInput; }
            set { SetProperty(ref _fwBaudRateInput, value); }
        }

        private ObservableCollection<Baudrate> _fwBaudrates = new ObservableCollection<Baudrate>();
        public ObservableCollection<Baudrate> FwBaudRates
        {
            get { return _fwBaudrates; }
            set { SetProperty(ref _fwBaudrates, value); }
        }

        private ConnectionType _connectionTypeInput;
        public ConnectionType ConnectionTypeInput
        {
            get { return _connectionTypeInput; }
            set { SetProperty(ref _connectionTypeInput, value); }
        }


        private ObservableCollection<ConnectionType> _connectionTypes = new ObservableCollection<ConnectionType>()
        {
            new ConnectionType() {Type = "COM Port"},
            new ConnectionType() {Type = "TCP/IP" },
        };
        public ObservableCollection<ConnectionType> ConnectionTypes
        {
            get { return _connectionTypes; }
            set { SetProperty(ref _connectionTypes, value); }
        }

        private ComPort _comPortInput;
        public ComPort ComPortInput
        {
            get { return _comPortInput; }
            set { SetProperty(ref _comPortInput, value); }
        }

        private ObservableCollection<ComPort> _comPorts = new ObservableCollection<ComPort>();
        public ObservableCollection<ComPort> ComPorts
        {
            get { return _comPorts; }
            set { SetProperty(ref _comPorts, value); }
        }

        private bool _isSearching;
        public bool IsSearching
        {
            get { return _isSearching; }
            set { SetProperty(ref _isSearching, value); }
        }



        public ManualConnectionViewModel()
        {
            CancelCommand = new DelegateCommand(Cancel);
            OKCommand = new DelegateCommand(OK);
            RefreshComPortsCommand = new DelegateCommand(async () => { await RefreshComPortListAsync(); });
            FwBaudRates = new ObservableCollection<Baudrate>(Connection.FwBaudRates);
            // Speed 0 is placed first and is the default choice; OK also falls back to 0 when the
            // text is not a number.
            FwBaudRates.Insert(0, new Baudrate() { Speed = 0 });
            // Fields are set directly, so no change notices are raised for these during
            // construction.
            _fwBaudRateInput = _fwBaudrates[0].ToString();
            _connectionTypeInput = _connectionTypes[0];
            Visible = Visibility.Hidden;
            FlowControlEnabled = false;


        }

        public static ManualConnectionViewModel GetInstance()
        {
            if (_instance == null)
            {
                _instance = new ManualConnectionViewModel();
            }

            return _instance;
        }

        public async Task RefreshComPortListAsync()
        {
            IsSearching = true;

            try
            {
                // Get CyrezaDevice list
                var comPorts = await DeviceQuery.GetAllComPortsAsync();
                ComPorts = new ObservableCollection<ComPort>(comPorts);
            }
            finally
            {
                // The finally block clears IsSearching even when the port query throws.
                // ComPortInput is not reset when the list is replaced.
                IsSearching = false;
            }
        }

        /// <summary>
        /// "115200" gives 115200 and "auto" gives 0. With no port chosen, DeviceInput keeps its
        /// previous value, yet DeviceSelected is still raised.
        /// </summary>
        private void OK()
        {
            if (!int.TryParse(_fwBaudRateInput, out int baudrate))
            {
                baudrate = 0;
            }
            
            if (_comPortInput != null)
            {
                DeviceInput = new CyrezaDevice(_comPortInput.Name, baudrate) { DeviceImage = DeviceImage.IC };
            }
            Visible = Visibility.Hidden;
            // The true-then-false pair makes SetProperty raise a change on every press even though
            // the flag ends false; a listener that matches only the property name therefore runs
            // twice.
            DeviceSelected = true;
            DeviceSelected = false;
        }

        /// <summary>
        /// Hides the dialog without touching DeviceInput or DeviceSelected, so listeners see no
        /// selection.
        /// </summary>
        private void Cancel()
        {
            Visible = Visibility.Hidden;
        }
    }
}
