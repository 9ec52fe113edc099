/*
 * View model for a device picker panel that starts hidden and offers a bindable device list, the
 * chosen device, and OK and Cancel commands that both hide the panel. GetInstance lazily creates
 * one shared instance, though the public constructor still allows separate ones.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Prism.Commands;
using Prism.Mvvm;

namespace BridaVan.ViewModels
{
    public class DeviceSelectionViewModel : BindableBase
    {
        private static DeviceSelectionViewModel _instance;
        private CyrezaDevice _deviceInput;
        private bool _deviceSelected;
        private Visibility _visible;
        private ObservableCollection<CyrezaDevice> _connectedCyrezaDevices = new ObservableCollection<CyrezaDevice>();

        public DeviceSelectionViewModel()
        {
            Visible = Visibility.Hidden;
            OKCommand = new DelegateCommand(OK);
            CancelCommand = new DelegateCommand(Cancel);
        }

        /// <summary>
        /// The first call creates the instance and later calls return that same object.
        /// </summary>
        public static DeviceSelectionViewModel GetInstance()
        {
            if (_instance == null)
            {
                _instance = new DeviceSelectionViewModel(); 
            }

            return _instance;
        }

        public DelegateCommand CancelCommand { get; private set; }

        public DelegateCommand OKCommand { get; private set; }

        public CyrezaDevice DeviceInput
        {
            get { return _deviceInput; }
            set { SetProperty(ref _deviceInput, value); }
        }

        public bool DeviceSelected
        {
            get { return _deviceSelected; }
            set { SetProperty(ref _deviceSelected, value); }
        }

        public ObservableCollection<CyrezaDevice> ConnectedCyrezaDevices
        {
            get { return _connectedCyrezaDevices; }
            set { SetProperty(ref _connectedCyrezaDevices, value); }
        }

        public Visibility Visible
        {
            get { return _visible; }
            set { SetProperty(ref _visible, value); }
        }

        private void HideMultipleDeviceSelectionUC()
        {
            Visible = Visibility.Hidden;
        }

        /// <summary>
        /// With a device chosen, DeviceSelected goes from false to true and back to false, so a
        /// PropertyChanged subscriber sees a brief pulse. With none chosen, it stays false and no
        /// notification is raised.
        /// </summary>
        private void OK()
        {
            if (_deviceInput != null)
            {
                DeviceSelected = true;
            }

            HideMultipleDeviceSelectionUC();
            DeviceSelected = false;
        }

        private void Cancel()
        {
            HideMultipleDeviceSelectionUC();
        }
    }
}
