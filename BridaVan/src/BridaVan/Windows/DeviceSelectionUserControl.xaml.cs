/*
 * Code-behind for the device selection control. One constructor sets the given view model as
 * DataContext, and the parameterless one leaves DataContext to be inherited or set elsewhere.
 */
using System.Windows.Controls;
using BridaVan.ViewModels;

namespace BridaVan.Windows
{
    /// <summary>
    /// Interaction logic for DeviceSelectionUserControl.xaml
    /// </summary>
    public partial class DeviceSelectionUserControl : UserControl
    {
        public DeviceSelectionUserControl(DeviceSelectionViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        public DeviceSelectionUserControl()
        {
            InitializeComponent();
        }
    }
}
