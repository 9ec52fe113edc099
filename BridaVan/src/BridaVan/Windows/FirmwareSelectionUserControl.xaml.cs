/*
 * Code-behind for the firmware selection control, which loads its XAML and then binds the given
 * firmware view model as its DataContext.
 */
using System.Windows.Controls;
using BridaVan.ViewModels;

namespace BridaVan.Windows
{
    /// <summary>
    /// Interaction logic for FirmwareSelectionUserControl.xaml
    /// </summary>
    public partial class FirmwareSelectionUserControl : UserControl
    {
        public FirmwareSelectionUserControl(FirmwareSelectionViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
