/*
 * Code-behind for the settings control, which binds its view model and filters typed input so only
 * digits are accepted.
 */
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;
using BridaVan.ViewModels;

namespace BridaVan.Windows
{
    /// <summary>
    /// Interaction logic for SettingsUserControl.xaml
    /// </summary>
    public partial class SettingsUserControl : UserControl
    {
        public SettingsUserControl(SettingsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        /// <summary>
        /// Any typed text with a non-digit is marked handled and dropped. For example, "7" passes
        /// while "7." or "x" is blocked.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }
    }
}
