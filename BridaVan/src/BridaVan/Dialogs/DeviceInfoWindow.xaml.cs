using System.Windows;
using BridaVan.ViewModels;

namespace BridaVan.Dialogs
{
    /// <summary>
    /// Shows the connected device's info.
    /// </summary>
    public partial class DeviceInfoWindow : Window
    {
        public DeviceInfoWindow(DisplayedDeviceInfoViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
