using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using Cyreza.FirmwareUpdater.Do;
using System.IO;
using Cyreza.FirmwareUpdater.Properties;
using System.Reflection;
using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Windows.Forms;
using System.Linq;
using Cyreza.EllaNor;


namespace Cyreza.FirmwareUpdater.Forms
{
    /// <summary>
    /// Represents the MainWnd form.
    /// </summary>
    internal partial class MainWnd : Form
    {
        #region Fields

        private static Logger logger = LogManager.GetCurrentClassLogger();
        private Controller controller;
        private string statusString;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="MainWnd"/> class.
        /// </summary>
        public MainWnd(Controller c)
        {
            controller = c;
            InitializeComponent();
            SetupLogger();

            // Populate the file path edit box and the open file dialog settings
            string assemblyDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            string fwFilesDir;

            // The saved firmware directory is used only when saving is enabled and the directory
            // still exists. Otherwise the application directory is used.
            if (Settings.Default.SaveFwFilesDirectory &&
                Directory.Exists(Settings.Default.FwFilesDirectory))
            {
                fwFilesDir = Settings.Default.FwFilesDirectory;
            }
            else
            {
                fwFilesDir = assemblyDirectory;
            }

            DirectoryInfo info = new DirectoryInfo(fwFilesDir);
            FileInfo[] files = info.GetFiles("*.bin");

            // The path box is pre-filled only when the directory holds exactly one .bin file. With
            // none or several, it stays empty, and the upload handler refuses to start.
            if (files.Length == 1)
            {
                // Files in the application directory are shown by name only, and files elsewhere
                // by full path. The file dialog handler applies the same rule.
                if (fwFilesDir == assemblyDirectory)
                {
                    fwFilePathBox.Text = files[0].Name;
                }
                else
                {
                    fwFilePathBox.Text = files[0].FullName;
                }
                browseFwFileDialog.FileName = files[0].Name;
            }
            browseFwFileDialog.InitialDirectory = fwFilesDir;

            // Populate the selected COM port
            _connectionType.SelectedIndex = 0;
            // With validation enabled, this returns before the list is filled. The port and the
            // saved selection appear later, once the worker completes.
            RefreshComPortList();
            _comPort.Select();
            FwBaudRate = Settings.Default.FwBaudRate;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the name of the COM port that is in the text box.
        /// </summary>
        /// <value>
        /// The name of the COM port in the text box.
        /// </value>
        public string ComPortName
        {
            get
            {
                return _comPort.Text;
            }
        }

        /// <summary>
        /// Gets the path to the firmware file that is in the text box.
        /// </summary>
        /// <value>
        /// The path to the firmware file in the text box.
        /// </value>
        public string FirmwareFilePath
        {
            get
            {
                return fwFilePathBox.Text;
            }
        }

        /// <summary>
        /// Gets the firmware baud rate from the combo box. It returns 0 for "AUTO" in any letter
        /// case, -1 for text that is not an integer, and otherwise the parsed number. The setter
        /// shows "AUTO" for any value of 0 or less, so a stored -1 comes back as AUTO.
        /// </summary>
        public int FwBaudRate
        {
            get
            {
                // AUTO returns 0, an invalid value returns -1.
                if (_fwBaudRate.Text.ToUpper() == "AUTO")
                {
                    return 0;
                }
                else
                {
                    int result;
                    if (int.TryParse(_fwBaudRate.Text, out result))
                    {
                        return result;
                    }
                    else
                    {
                        return -1;
                    }
                }
            }
            set
            {
                if (value <= 0)
                {
                    _fwBaudRate.Text = "AUTO";
                }
                else
                {
                    _fwBaudRate.Text = value.ToString();
                }
            }
        }

        /// <summary>
        /// Gets or sets the status text to show in the window's status bar.
        /// </summary>
        /// <value>
        /// The status text to show in the window's status bar.
        /// </value>
        public string StatusString
        {
            get
            {
                return statusString;
            }
            set
            {
                statusString = value;
                statusLabel.Text = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether an upload is in the process of
        /// being aborted.
        /// </summary>
        /// <value>
        /// <c>true</c> if an upload is in the process of being aborted;
        /// otherwise, <c>false</c>.
        /// </value>
        public bool Aborting { get; set; }

        /// <summary>
        /// Gets or sets the status of the window's progress bar.
        /// </summary>
        /// <value>
        /// The status of the window's progress bar.
        /// </value>
        public ProgressBarStatus ProgressBarStatus
        {
            get
            {
                if (!progressBar.Visible)
                {
                    return ProgressBarStatus.Disabled;
                }

                if (progressBar.Style == ProgressBarStyle.Marquee)
                {
                    return ProgressBarStatus.UnknownDuration;
                }

                return ProgressBarStatus.Normal;
            }
            set
            {
                switch (value)
                {
                    case ProgressBarStatus.Disabled:
                        progressBar.Visible = false;
                        progressBar.Style = ProgressBarStyle.Blocks;
                        break;
                    case ProgressBarStatus.Normal:
                        // Setting the value back to the minimum first works around a
                        // bug in ProgressBar where it doesn't display the correct value
                        // after having been in 'Marquee' mode (because the progress
                        // bar's value is in a weird undefined state).
                        progressBar.Value = progressBar.Minimum;
                        // The value is reset before the style switches back to Blocks, which is
                        // the workaround described above.
                        progressBar.Visible = true;
                        progressBar.Style = ProgressBarStyle.Blocks;
                        break;
                    case ProgressBarStatus.UnknownDuration:
                        progressBar.Visible = true;
                        progressBar.Style = ProgressBarStyle.Marquee;
                        break;
                }
            }
        }

        /// <summary>
        /// Gets or sets the value of the window's progress bar.
        /// </summary>
        /// <value>
        /// The value of the window's progress bar.
        /// </value>
        public int ProgressBarValue
        {
            get
            {
                return progressBar.Value;
            }

            set
            {
                // Out-of-range values are clamped instead of passed through, because assigning
                // outside Minimum..Maximum to the progress bar throws.
                if (value > progressBar.Maximum)
                {
                    progressBar.Value = progressBar.Maximum;
                }
                else if (value < progressBar.Minimum)
                {
                    progressBar.Value = progressBar.Minimum;
                }
                else
                {
                    progressBar.Value = value;
                }

                // The percentage uses the stored statusString rather than the label's current
                // text, so repeated updates never stack percentages. The value is scaled by the
                // range width, so Value 50 with Minimum 0 and Maximum 100 shows "<status> 50%".
                statusLabel.Text = string.Format(
                    "{0} {1}%",
                    statusString,
                    (progressBar.Value * 100) /
                        Math.Abs(progressBar.Maximum - progressBar.Minimum));
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Informs the UI that a firmware upload has completed.
        /// </summary>
        /// <param name="success">
        /// <c>true</c> if the upload was successful; otherwise, <c>false</c>.
        /// </param>
        public void ReportFinishedUpload(bool success)
        {
            // This re-enables the controls that were disabled when the upload started. An abort
            // asked for by closing the window has ended with the upload.
            Aborting = false;
            fwFileBrowseButton.Enabled = true;
            _uploadButton.Enabled = true;
            _comPort.Enabled = true;
            _refreshComPortsButton.Enabled = true;

            if (success)
            {
                logger.Info("Firmware update successful.");
                StatusString = "Firmware update successful";
            }
            else
            {
                // On failure, any more specific status already set during the upload is kept. The
                // generic error text is used only when the status is empty.
                if (String.IsNullOrEmpty(StatusString))
                {
                    StatusString = "Firmware update error";
                }
            }
        }

        /// <summary>
        /// Populates a UI element with the specified COM ports.
        /// </summary>
        /// <param name="comPorts">A list of COM ports.</param>
        private void PopulateComPortList(List<string> comPorts)
        {
            _comPort.Items.Clear();

            // Add fixed user-specified ports to the list, if any.
            if (Settings.Default.FixedComPorts != null &&
                Settings.Default.FixedComPorts.Count > 0)
            {
                string[] fixedPorts =
                    new string[Settings.Default.FixedComPorts.Count];
                Settings.Default.FixedComPorts.CopyTo(fixedPorts, 0);
                comPorts.AddRange(fixedPorts);
                // Fixed ports from settings are merged into the enumerated list. Distinct removes
                // ports that appear in both before sorting.
                comPorts = comPorts.Distinct().ToList();
            }

            // Sort the ports.
            comPorts.Sort(new StringComparerWithLength());

            // Add the ports to the list.
            _comPort.Items.AddRange(comPorts.ToArray());

            // Try to select the same port as selected last session.
            if (!string.IsNullOrEmpty(Settings.Default.ComPort))
            {
                // The last session's port is set as text rather than selected by index, so it is
                // restored even when it is absent from the current list.
                _comPort.Text = Settings.Default.ComPort;
            }
            else
            {
                // By default, select the first port in the list.
                if (_comPort.Items.Count > 0)
                {
                    // SelectedIndex is set only when the list is non-empty, because index 0 is
                    // invalid on an empty list.
                    _comPort.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Refreshes the COM port list.
        /// </summary>
        private void RefreshComPortList()
        {
            PlatformID platform = Environment.OSVersion.Platform;
            if (platform == PlatformID.Win32NT || platform == PlatformID.Win32S ||
                platform == PlatformID.Win32Windows)
            {
                // Port validation runs only on Windows platforms and only when enabled in
                // settings. The port controls stay disabled and a marquee bar is shown until
                // RunWorkerCompleted re-enables them.
                if (Settings.Default.ValidateComPorts)
                {
                    // Here we get the port list is returned in a background thread
                    // ('comPortValidator' BackgroundWorker object's 'DoWork' event).
                    // When the thread completes, the list is populated in the
                    // 'RunWorkerCompleted' event.

                    _comPort.Items.Clear();
                    _comPort.Enabled = false;
                    _refreshComPortsButton.Enabled = false;
                    StatusString = "Enumerating COM ports...";
                    ProgressBarStatus = ProgressBarStatus.UnknownDuration;
                    // Calling RunWorkerAsync while the worker is busy throws. The refresh button
                    // is disabled above, which keeps that from happening through the UI.
                    comPortValidator.RunWorkerAsync();
                    return;
                }
            }

            // Without validation, the list is enumerated and populated synchronously on the UI
            // thread.
            PopulateComPortList(ComPorts.GetList());
        }

        private void SetupLogger()
        {
            FormControlTarget target = new FormControlTarget();
            target.Layout = Settings.Default.LogLayout;
            target.ControlName = "logTextBox";
            target.FormName = "MainWnd";
            target.Append = true;

            LoggingConfiguration config = new LoggingConfiguration();
            config.AddTarget("MainWnd.logTextBox", target);
            config.LoggingRules.Add(
                new LoggingRule(
                    "*",
                    LogLevel.FromString(Settings.Default.LogLevel),
                    target));
            // This replaces the whole NLog configuration with a single rule that writes to
            // logTextBox at the configured level. Any other targets configured earlier are
            // dropped.
            LogManager.Configuration = config;
            LogManager.ReconfigExistingLoggers();
        }

        #endregion

        #region Event handling

        /// <summary>
        /// Handles the Shown event of the MainWnd control.
        /// </summary>
        /// <param name="sender">
        /// The source of the event.
        /// </param>
        /// <param name="e">
        /// The <see cref="System.EventArgs"/> instance containing the event data.
        /// </param>
        private void MainWnd_Shown(object sender, EventArgs e)
        {
            Version v = new Version(Application.ProductVersion);
            logger.Info(
                "{0} v{1}.{2}.{3} started.",
                Text,
                v.Major,
                v.Minor,
                v.Build);
        }

        /// <summary>
        /// Handles the FormClosing event of the MainWnd control.
        /// </summary>
        /// <param name="sender">
        /// The source of the event.
        /// </param>
        /// <param name="e">
        /// The <see cref="System.Windows.Forms.FormClosingEventArgs"/> instance
        /// containing the event data.
        /// </param>
        private void MainWnd_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only user-initiated closes are intercepted. Closes for other reasons, such as
            // shutdown, proceed without a prompt.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // While an abort is already running, every user close is refused, and the user is
                // not asked again.
                if (Aborting)
                {
                    // Cancel the close if an abort is already in progress
                    e.Cancel = true;
                    return;
                }

                if (controller.DeviceIsActive)
                {
                    // Warn user that a programming operation is in progress.

                    MessageBoxOptions mbOptions = (RightToLeft == RightToLeft.Yes)
                        ? MessageBoxOptions.RtlReading
                        : (MessageBoxOptions)0;

                    const string MESSAGE = "Device update is in progress. Cancel?";
                    const string CAPTION = "Exit";
                    DialogResult result;

                    try
                    {
                        result = MessageBoxEx.Show(
                            this, MESSAGE, CAPTION,
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning,
                            MessageBoxDefaultButton.Button2,
                            mbOptions);
                    }
                    catch (DllNotFoundException)
                    {
                        // Revert to default MessageBox if the native library is not found.
                        result = MessageBox.Show(
                            this, MESSAGE, CAPTION,
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning,
                            MessageBoxDefaultButton.Button2,
                            mbOptions);
                    }

                    // Answering No keeps the window open and leaves the upload running.
                    if (result == DialogResult.No)
                    {
                        e.Cancel = true;
                        return;
                    }

                    // Request the abort and cancel the close while it is in progress.
                    if (controller.AbortFirmwareUpload())
                    {
                        Aborting = true;
                        e.Cancel = true;
                    }
                }
            }
        }

        /// <summary>
        /// Handles the FormClosed event of the MainWnd control.
        /// </summary>
        /// <param name="sender">
        /// The source of the event.
        /// </param>
        /// <param name="e">
        /// The <see cref="System.Windows.Forms.FormClosedEventArgs"/> instance containing
        /// the event data.
        /// </param>
        private void MainWnd_FormClosed(object sender, FormClosedEventArgs e)
        {
            // All settings changed during the session are written only here, when the form closes.
            Settings.Default.Save();
        }

        /// <summary>
        /// Handles the Click event of the fwFileBrowseButton control.
        /// </summary>
        /// <param name="sender">
        /// The source of the event.
        /// </param>
        /// <param name="e">
        /// The <see cref="System.EventArgs"/> instance containing the event data.
        /// </param>
        private void fwFileBrowseButton_Click(object sender, EventArgs e)
        {
            browseFwFileDialog.ShowDialog();
        }

        /// <summary>
        /// Handles the FileOk event of the browseFwFileDialog control.
        /// </summary>
        /// <param name="sender">
        /// The source of the event.
        /// </param>
        /// <param name="e">
        /// The <see cref="System.ComponentModel.CancelEventArgs"/> instance
        /// containing the event data.
        /// </param>
        private void _browseFwFileDialog_FileOk(object sender, CancelEventArgs e)
        {
            // The dialog's InitialDirectory is reused as the current firmware directory, which
            // SaveFwFilesLocation later persists.
            browseFwFileDialog.InitialDirectory =
            Path.GetDirectoryName(browseFwFileDialog.FileName);

            // If the new file's directory is the same as the application's,
            // show only the file name. Otherwise show the full path.
            if (browseFwFileDialog.InitialDirectory ==
                Path.GetDirectoryName(Assembly.GetEntryAssembly().Location))
            {
                fwFilePathBox.Text = Path.GetFileName(browseFwFileDialog.FileName);
            }
            else
            {
                fwFilePathBox.Text = browseFwFileDialog.FileName;
            }

            _uploadButton.Enabled = true;
            controller.GetDeviceStreamButDontOpenIt();

            SaveFwFilesLocation();
        }

        /// <summary>
        /// Handles the Click event of the _refreshComPortsButton control.
        /// </summary>
        /// <param name="sender">
        /// The source of the event.
        /// </param>
        /// <param name="e">
        /// The <see cref="System.EventArgs"/> instance containing the event data.
        /// </param>
        private void _refreshComPortsButton_Click(object sender, EventArgs e)
        {
            RefreshComPortList();
        }

        /// <summary>
        /// Handles the Click event of the _uploadButton control.
        /// </summary>
        /// <param name="sender">
        /// The source of the event.
        /// </param>
        /// <param name="e">
        /// The <see cref="System.EventArgs"/> instance containing the event data.
        /// </param>
        private void _uploadButton_Click(object sender, EventArgs e)
        {
            if (String.IsNullOrEmpty(FirmwareFilePath))
            {
                logger.Error("No firmware file selected. Browse for firmware file.");
                return;
            }

            // These controls stay disabled until ReportFinishedUpload re-enables them.
            fwFileBrowseButton.Enabled = false;
            _uploadButton.Enabled = false;
            _comPort.Enabled = false;
            _refreshComPortsButton.Enabled = false;
            logTextBox.Select();

            // Preparation runs on the UI thread before the upload is queued, so its effects are in
            // place before the worker starts. A failed preparation has already been reported.
            if (controller.PrepareFirmwareUpload())
                ThreadPool.QueueUserWorkItem(controller.UploadFirmwareTask);
        }

        /// <summary>
        /// Handles the Click event of the _exitButton control.
        /// </summary>
        /// <param name="sender">
        /// The source of the event.
        /// </param>
        /// <param name="e">
        /// The <see cref="System.EventArgs"/> instance containing the event data.
        /// </param>
        private void _exitButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Handles the DoWork event of the comPortValidator control.
        /// </summary>
        /// <param name="sender">
        /// The source of the event.
        /// </param>
        /// <param name="e">
        /// The <see cref="System.ComponentModel.DoWorkEventArgs"/> instance
        /// containing the event data.
        /// </param>
        private void _comPortValidator_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = ComPorts.GetValidatedList();
        }

        /// <summary>
        /// Handles the RunWorkerCompleted event of the comPortValidator control.
        /// </summary>
        /// <param name="sender">
        /// The source of the event.
        /// </param>
        /// <param name="e">
        /// The <see cref="System.ComponentModel.RunWorkerCompletedEventArgs"/> instance
        /// containing the event data.
        /// </param>
        private void _comPortValidator_RunWorkerCompleted(
            object sender,
            RunWorkerCompletedEventArgs e)
        {
            // The result is the list produced in DoWork, which runs on the worker thread.
            // Populating the combo box here runs on the UI thread.
            List<string> comPorts = (List<string>)e.Result;

            StatusString = String.Empty;
            ProgressBarStatus = ProgressBarStatus.Disabled;

            PopulateComPortList(comPorts);
            _comPort.Enabled = true;
            _refreshComPortsButton.Enabled = true;
        }

        /// <summary>
        /// Handles the Click event of the _saveLogButton control.
        /// </summary>
        /// <param name="sender">
        /// The source of the event.
        /// </param>
        /// <param name="e">
        /// The <see cref="System.EventArgs"/> instance containing the event data.
        /// </param>
        private void _saveLogButton_Click(object sender, EventArgs e)
        {
            string dir = Settings.Default.LogFilesDirectory;
            string assemblyDirectory =
                Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                dir = assemblyDirectory;
            }

            FileStream fs = null;
            try
            {
                // This probes whether the chosen directory is writable by creating and deleting a
                // randomly named file. If access is denied, the save dialog starts in the user's
                // Personal folder instead.
                string tempFilePath = Path.Combine(dir, Path.GetRandomFileName());
                fs = File.Create(tempFilePath);
                // The stream is disposed and set to null before the delete, so the file is not
                // held open and the finally block does not dispose it a second time.
                fs.Dispose();
                fs = null;
                File.Delete(tempFilePath);
            }
            catch (UnauthorizedAccessException)
            {
                dir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }
            finally
            {
                if (fs != null) fs.Dispose();
            }

            SaveFileDialog saveDlg = new SaveFileDialog();
            saveDlg.InitialDirectory = dir;
            // The default file name carries a timestamp down to the minute, so saves in different
            // minutes get distinct names.
            saveDlg.FileName = string.Format("stnfwupdater-{0:yyyyMMddHHmm}.log", DateTime.Now);
            saveDlg.Filter = "Log Files (*.log)|*.log|All Files (*.*)|*.*";
            saveDlg.RestoreDirectory = true;
            saveDlg.OverwritePrompt = true;

            if (saveDlg.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    File.WriteAllText(saveDlg.FileName, logTextBox.Text);
                    string newDir = Path.GetDirectoryName(saveDlg.FileName);
                    if (newDir == assemblyDirectory)
                    {
                        // An empty setting stands for the application directory. The save handler
                        // treats an empty or missing directory the same way.
                        Settings.Default.LogFilesDirectory = string.Empty;
                    }
                    else
                    {
                        Settings.Default.LogFilesDirectory = newDir;
                    }
                }
                catch (Exception ex)
                {
                    // Write failures are logged to the window's log rather than shown in a dialog.
                    logger.Error(ex, "Error saving log file: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Handles the TextChanged event of the ComboBoxWithAuto control.
        /// </summary>
        /// <param name="sender">
        /// The source of the event.
        /// </param>
        /// <param name="e">
        /// The <see cref="System.EventArgs"/> instance containing the event data.
        /// </param>
        private void ComboBoxWithAuto_TextChanged(object sender, EventArgs e)
        {
            // Makes it easier for users to type "Auto" in the firmware baud rate field
            // when they're trying to enter a baud rate than has not been previously
            // entered.
            ComboBox cb = (ComboBox)sender;
            // Normalises any casing of "auto" to "AUTO", so the getter and the dropdown entry
            // match. Reassigning the same text does not raise TextChanged again, so this does not
            // loop.
            if (cb.Text.ToUpper() == "AUTO")
            {
                cb.Text = "AUTO";
            }
        }

        /// <summary>
        /// Handles the Click event of the _settingsButton control.
        /// </summary>
        /// <param name="sender">
        /// The source of the event.
        /// </param>
        /// <param name="e">
        /// The <see cref="System.EventArgs"/> instance containing the event data.
        /// </param>
        private void _settingsButton_Click(object sender, EventArgs e)
        {
            using SettingsDialog settingsDlg = new SettingsDialog();
            if (settingsDlg.ShowDialog() == DialogResult.OK)
            {
                // The logger is rebuilt after the settings dialog, so layout and level changes
                // take effect without a restart.
                SetupLogger();
                // The firmware directory is saved here in case directory saving was just enabled
                // in the dialog.
                SaveFwFilesLocation();
            }
        }

        /// <summary>
        /// Handles the Validating and the Validated event of the _comPort
        /// control.
        /// </summary>
        /// <param name="sender">
        /// The source of the event.
        /// </param>
        /// <param name="e">
        /// The <see cref="System.EventArgs"/> instance containing the event data.
        /// </param>
        private void _comPort_Validating(
            object sender,
            System.ComponentModel.CancelEventArgs e)
        {
            if (int.TryParse(_comPort.Text, out _))
            {
                // A bare number typed by the user is expanded to a port name, so "3" becomes
                // "COM3". This runs in Validating, before Validated stores the text in settings.
                _comPort.Text = "COM" + _comPort.Text;
            }
        }

        /// <summary>
        /// Handles the Validating and the Validated event of the _comPort
        /// control.
        /// </summary>
        /// <param name="sender">
        /// The source of the event.
        /// </param>
        /// <param name="e">
        /// The <see cref="System.EventArgs"/> instance containing the event data.
        /// </param>
        private void _comPort_Validated(object sender, EventArgs e)
        {
            Settings.Default.ComPort = _comPort.Text;
        }

        private void _fwBaudRate_Validated(object sender, EventArgs e)
        {
            // The getter's 0 and -1 codes are persisted as they are. Both reload as "AUTO" through
            // the setter.
            Settings.Default.FwBaudRate = FwBaudRate;
        }

        /// <summary>
        /// Saves the firmware files location if needed/wanted.
        /// </summary>
        private void SaveFwFilesLocation()
        {
            // Only save the new location if required in the Settings dialog
            if (Settings.Default.SaveFwFilesDirectory)
            {
                // InitialDirectory holds the folder of the last chosen firmware file, or the
                // startup folder.
                Settings.Default.FwFilesDirectory = browseFwFileDialog.InitialDirectory;
            }
        }

        private void MainWnd_Load(object sender, EventArgs e)
        {
        }

        private void _connectionType_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateUi();
        }

        public void UpdateUi()
        {
            // Index 0 is "COM Port" in the designer's item list. Any other choice disables the
            // serial port and baud rate controls.
            if (_connectionType.SelectedIndex == 0)
            {
                _comPort.Enabled = true;
                _refreshComPortsButton.Enabled = true;
                _fwBaudRate.Enabled = true;
            }
            else
            {
                _comPort.Enabled = false;
                _refreshComPortsButton.Enabled = false;
                _fwBaudRate.Enabled = false;
            }
        }

        #endregion
    }
}
