/*
 * Code-behind for the private key panel, which binds to the firmware selection view model so the
 * key and overlay commands live there.
 */
using System.Windows.Controls;

namespace BridaVan.Windows
{
    /// <summary>
    /// Interaction logic for PrivateKeyWindow.xaml
    /// </summary>
    public partial class PrivateKeyWindow : UserControl
    {
        public PrivateKeyWindow(ViewModels.FirmwareSelectionViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
