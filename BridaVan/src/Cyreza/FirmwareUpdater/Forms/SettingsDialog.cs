/*
 * A modal dialog lets the user view and edit the persisted Settings.Default values. Building the
 * form copies the stored values into the controls. OK parses them back, saves them and closes with
 * an OK result. Reset to Defaults refills the controls from each setting's declared default, but
 * nothing is stored until OK is pressed. Cancel stores nothing. The numeric boxes accept digits
 * only, and chunk size is rounded up to a multiple of 16 once it has been validated.
 */
using Cyreza.FirmwareUpdater.Properties;
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Cyreza.FirmwareUpdater.Forms
{
    public partial class SettingsDialog : Form
    {
        #region Constructors

        public SettingsDialog()
        {
            // Must run first, because the controls that LoadSettings writes to are created here.
            InitializeComponent();

            LoadSettings();
        }

        #endregion

        #region Events

        private void _okButton_Click(object sender, EventArgs e)
        {
            // SaveSettings sets DialogResult to OK, so a caller of ShowDialog sees OK once the
            // form closes.
            SaveSettings();
            Close();
        }

        private void _defaultsButton_Click(object sender, EventArgs e)
        {
            LoadDefaults();
        }

        #endregion

        #region Methods

        private void LoadSettings()
        {
            _blBaudRate.Text = Settings.Default.BlBaudRate.ToString();
            _chunkSize.Text = Settings.Default.ChunkSize.ToString();
            _minTxTimeout.Text = Settings.Default.MinTxTimeout.ToString();
            _minRxTimeout.Text = Settings.Default.MinRxTimeout.ToString();
            _minRxTimeoutOnConnect.Text = Settings.Default.MinRxTimeoutOnConnect.ToString();
            _maxTxRetries.Text = Settings.Default.MaxTxRetries.ToString();
            _maxRxRetries.Text = Settings.Default.MaxRxRetries.ToString();
            _connectRetries.Text = Settings.Default.ConnectRetries.ToString();
            _validateComPorts.Checked = Settings.Default.ValidateComPorts;
            _saveFwFileLocation.Checked = Settings.Default.SaveFwFilesDirectory;

            string logLevel = Settings.Default.LogLevel;

            // The combo box is a DropDownList, so setting Text can only select an existing item. A
            // stored level outside Info/Debug/Trace is therefore added at the top so it still
            // shows.
            if (!_logLevel.Items.Contains(logLevel))
            {
                _logLevel.Items.Insert(0, logLevel);
            }

            _logLevel.Text = logLevel;
        }

        private void SaveSettings()
        {
            int value;

            // A field left empty (or too long for a number) fails to parse and keeps its stored value.
            Settings.Default.BlBaudRate = Int32.TryParse(_blBaudRate.Text, out value) ? value : Settings.Default.BlBaudRate;
            Settings.Default.ChunkSize = Int32.TryParse(_chunkSize.Text, out value) ? value : Settings.Default.ChunkSize;
            Settings.Default.MinTxTimeout = Int32.TryParse(_minTxTimeout.Text, out value) ? value : Settings.Default.MinTxTimeout;
            Settings.Default.MinRxTimeout = Int32.TryParse(_minRxTimeout.Text, out value) ? value : Settings.Default.MinRxTimeout;
            Settings.Default.MinRxTimeoutOnConnect = Int32.TryParse(_minRxTimeoutOnConnect.Text, out value) ? value : Settings.Default.MinRxTimeoutOnConnect;
            Settings.Default.MaxTxRetries = Int32.TryParse(_maxTxRetries.Text, out value) ? value : Settings.Default.MaxTxRetries;
            Settings.Default.MaxRxRetries = Int32.TryParse(_maxRxRetries.Text, out value) ? value : Settings.Default.MaxRxRetries;
            Settings.Default.ConnectRetries = Int32.TryParse(_connectRetries.Text, out value) ? value : Settings.Default.ConnectRetries;
            Settings.Default.ValidateComPorts = _validateComPorts.Checked;
            Settings.Default.LogLevel = _logLevel.Text;
            Settings.Default.SaveFwFilesDirectory = _saveFwFileLocation.Checked;

            // Without this call the changes would last only for the running session.
            Settings.Default.Save();

            DialogResult = DialogResult.OK;
        }

        private void LoadDefaults()
        {
            // Only the controls change here, and the defaults are stored only if the user then
            // presses OK.
            _blBaudRate.Text = Settings.Default.Properties["BlBaudRate"].DefaultValue.ToString();
            _chunkSize.Text = Settings.Default.Properties["ChunkSize"].DefaultValue.ToString();
            _minTxTimeout.Text = Settings.Default.Properties["MinTxTimeout"].DefaultValue.ToString();
            _minRxTimeout.Text = Settings.Default.Properties["MinRxTimeout"].DefaultValue.ToString();
            _minRxTimeoutOnConnect.Text = Settings.Default.Properties["MinRxTimeoutOnConnect"].DefaultValue.ToString();
            _maxTxRetries.Text = Settings.Default.Properties["MaxTxRetries"].DefaultValue.ToString();
            _maxRxRetries.Text = Settings.Default.Properties["MaxRxRetries"].DefaultValue.ToString();
            _connectRetries.Text = Settings.Default.Properties["ConnectRetries"].DefaultValue.ToString();
            _validateComPorts.Checked = Convert.ToBoolean(Settings.Default.Properties["ValidateComPorts"].DefaultValue);
            _saveFwFileLocation.Checked = Convert.ToBoolean(Settings.Default.Properties["SaveFwFilesDirectory"].DefaultValue);

            string logLevel = Settings.Default.Properties["LogLevel"].DefaultValue.ToString();

            // This is the same insertion as in LoadSettings, so a default level that is not in the
            // list can still be selected.
            if (!_logLevel.Items.Contains(logLevel))
            {
                _logLevel.Items.Insert(0, logLevel);
            }

            _logLevel.Text = logLevel;
        }

        #endregion

        #region Event Handlers

        private void numericTextBox_TextChanged(object sender, EventArgs e)
        {
            var textBox = (TextBox)sender;

            // KeyPress does not catch pasted text, so any non-digit that gets in this way is
            // stripped here. For example, "8a1" becomes "81".
            textBox.Text = System.Text.RegularExpressions.Regex.Replace(textBox.Text, "[^0-9]", "");
        }

        private void numericTextBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Control characters such as Backspace and Ctrl+V pass through so editing and pasting
            // still work. Every other non-digit key is discarded.
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
            {
                e.Handled = true;
            }
        }

        private void _chunkSize_Validated(object sender, EventArgs e)
        {
            int chunkSize;

            // An empty box fails to parse and is left as it is.
            if (!int.TryParse(_chunkSize.Text, out chunkSize))
            {
                return;
            }

            // Rounds up to the next multiple of 16. For example, 8190 / 16 = 511.875, which rounds
            // up to 512 and gives 8192, while 8192 itself stays unchanged. 9999 becomes 10000,
            // which is five digits, because MaxLength limits only what the user types.
            chunkSize = (int)Math.Ceiling((decimal)chunkSize / 16) * 16;

            _chunkSize.Text = chunkSize.ToString();
        }

        #endregion
    }
}
