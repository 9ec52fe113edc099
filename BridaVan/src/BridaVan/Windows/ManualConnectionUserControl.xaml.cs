/*
 * Code-behind for the manual connection control, which binds its view model and filters typed
 * input to digits.
 */
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;
using BridaVan.ViewModels;

namespace BridaVan.Windows
{
    /// <summary>
    /// Interaction logic for ManualConnectionUserControl.xaml
    /// </summary>
    public partial class ManualConnectionUserControl : UserControl
    {
        public ManualConnectionUserControl(ManualConnectionViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        /// <summary>
        /// Marking the input handled drops it, so "42" is accepted while "4a" or "-" is rejected
        /// whole.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }
    }
}
