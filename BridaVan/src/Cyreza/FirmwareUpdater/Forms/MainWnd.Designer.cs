namespace Cyreza.FirmwareUpdater.Forms
{
    partial class MainWnd
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainWnd));
            this.statusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.fwFileLabel = new System.Windows.Forms.Label();
            this.fwFilePathBox = new System.Windows.Forms.TextBox();
            this.progressBar = new System.Windows.Forms.ToolStripProgressBar();
            this.fwFileBrowseButton = new System.Windows.Forms.Button();
            this._comPort = new System.Windows.Forms.ComboBox();
            this._uploadButton = new System.Windows.Forms.Button();
            this._exitButton = new System.Windows.Forms.Button();
            this.logTextBox = new System.Windows.Forms.RichTextBox();
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.statusStripPad = new System.Windows.Forms.ToolStripStatusLabel();
            this._refreshComPortsButton = new System.Windows.Forms.Button();
            this.browseFwFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.comPortValidator = new System.ComponentModel.BackgroundWorker();
            this._fwBaudRateLabel = new System.Windows.Forms.Label();
            this._fwBaudRate = new System.Windows.Forms.ComboBox();
            this._connectionGroup = new System.Windows.Forms.GroupBox();
            this._connectionTypeLabel = new System.Windows.Forms.Label();
            this._connectionType = new System.Windows.Forms.ComboBox();
            this._comPortLabel = new System.Windows.Forms.Label();
            this._getDeviceInfoButton = new System.Windows.Forms.Button();
            this._saveLogButton = new System.Windows.Forms.Button();
            this._settingsButton = new System.Windows.Forms.Button();
            this.ConnectionString = new System.Windows.Forms.Label();
            this.statusStrip.SuspendLayout();
            this._connectionGroup.SuspendLayout();
            this.SuspendLayout();
            // 
            // statusLabel
            // 
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(0, 17);
            this.statusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // fwFileLabel
            // 
            this.fwFileLabel.AutoSize = true;
            this.fwFileLabel.Location = new System.Drawing.Point(7, 24);
            this.fwFileLabel.Name = "fwFileLabel";
            this.fwFileLabel.Size = new System.Drawing.Size(71, 13);
            this.fwFileLabel.TabIndex = 0;
            this.fwFileLabel.Text = "Firmware &File:";
            this.fwFileLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // fwFilePathBox
            // 
            this.fwFilePathBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.fwFilePathBox.Cursor = System.Windows.Forms.Cursors.Default;
            this.fwFilePathBox.Location = new System.Drawing.Point(88, 21);
            this.fwFilePathBox.MaxLength = 255;
            this.fwFilePathBox.Name = "fwFilePathBox";
            this.fwFilePathBox.ReadOnly = true;
            this.fwFilePathBox.Size = new System.Drawing.Size(385, 20);
            this.fwFilePathBox.TabIndex = 1;
            // 
            // progressBar
            // 
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(250, 16);
            this.progressBar.Visible = false;
            // 
            // fwFileBrowseButton
            // 
            this.fwFileBrowseButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.fwFileBrowseButton.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.fwFileBrowseButton.Location = new System.Drawing.Point(479, 20);
            this.fwFileBrowseButton.Name = "fwFileBrowseButton";
            this.fwFileBrowseButton.Size = new System.Drawing.Size(28, 22);
            this.fwFileBrowseButton.TabIndex = 2;
            this.fwFileBrowseButton.Text = "…";
            this.fwFileBrowseButton.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.fwFileBrowseButton.Click += new System.EventHandler(this.fwFileBrowseButton_Click);
            // 
            // _comPort
            // 
            this._comPort.Location = new System.Drawing.Point(69, 53);
            this._comPort.Name = "_comPort";
            this._comPort.Size = new System.Drawing.Size(70, 21);
            this._comPort.TabIndex = 4;
            this._comPort.TextChanged += new System.EventHandler(this.ComboBoxWithAuto_TextChanged);
            this._comPort.Validating += new System.ComponentModel.CancelEventHandler(this._comPort_Validating);
            this._comPort.Validated += new System.EventHandler(this._comPort_Validated);
            // 
            // _uploadButton
            // 
            this._uploadButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this._uploadButton.Location = new System.Drawing.Point(385, 59);
            this._uploadButton.Name = "_uploadButton";
            this._uploadButton.Size = new System.Drawing.Size(124, 78);
            this._uploadButton.TabIndex = 6;
            this._uploadButton.Text = "&Upload Firmware";
            this._uploadButton.UseVisualStyleBackColor = true;
            this._uploadButton.Click += new System.EventHandler(this._uploadButton_Click);
            // 
            // _exitButton
            // 
            this._exitButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._exitButton.Location = new System.Drawing.Point(385, 416);
            this._exitButton.Name = "_exitButton";
            this._exitButton.Size = new System.Drawing.Size(124, 45);
            this._exitButton.TabIndex = 7;
            this._exitButton.Text = "E&xit";
            this._exitButton.UseVisualStyleBackColor = true;
            this._exitButton.Click += new System.EventHandler(this._exitButton_Click);
            // 
            // logTextBox
            // 
            this.logTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.logTextBox.BackColor = System.Drawing.SystemColors.Window;
            this.logTextBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.logTextBox.Cursor = System.Windows.Forms.Cursors.Default;
            this.logTextBox.Location = new System.Drawing.Point(12, 177);
            this.logTextBox.Name = "logTextBox";
            this.logTextBox.ReadOnly = true;
            this.logTextBox.Size = new System.Drawing.Size(351, 284);
            this.logTextBox.TabIndex = 8;
            this.logTextBox.Text = "";
            // 
            // statusStrip
            // 
            this.statusStrip.GripMargin = new System.Windows.Forms.Padding(20);
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.statusLabel,
            this.statusStripPad,
            this.progressBar});
            this.statusStrip.Location = new System.Drawing.Point(0, 474);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Size = new System.Drawing.Size(521, 22);
            this.statusStrip.TabIndex = 9;
            // 
            // statusStripPad
            // 
            this.statusStripPad.Name = "statusStripPad";
            this.statusStripPad.Size = new System.Drawing.Size(506, 17);
            this.statusStripPad.Spring = true;
            // 
            // _refreshComPortsButton
            // 
            this._refreshComPortsButton.Image = global::Cyreza.FirmwareUpdater.Properties.Resources.refresh_icon;
            this._refreshComPortsButton.Location = new System.Drawing.Point(145, 52);
            this._refreshComPortsButton.Name = "_refreshComPortsButton";
            this._refreshComPortsButton.Size = new System.Drawing.Size(25, 22);
            this._refreshComPortsButton.TabIndex = 5;
            this._refreshComPortsButton.UseVisualStyleBackColor = true;
            this._refreshComPortsButton.Click += new System.EventHandler(this._refreshComPortsButton_Click);
            // 
            // browseFwFileDialog
            // 
            this.browseFwFileDialog.DefaultExt = "bin";
            this.browseFwFileDialog.Filter = "CYREZA Bootloader Binary Files (*.bin)|*.bin|All files (*.*)|*.*";
            this.browseFwFileDialog.Title = "Open CYREZA Bootloader Binary File";
            this.browseFwFileDialog.FileOk += new System.ComponentModel.CancelEventHandler(this._browseFwFileDialog_FileOk);
            // 
            // comPortValidator
            // 
            this.comPortValidator.WorkerSupportsCancellation = true;
            this.comPortValidator.DoWork += new System.ComponentModel.DoWorkEventHandler(this._comPortValidator_DoWork);
            this.comPortValidator.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this._comPortValidator_RunWorkerCompleted);
            // 
            // _fwBaudRateLabel
            // 
            this._fwBaudRateLabel.AutoSize = true;
            this._fwBaudRateLabel.Location = new System.Drawing.Point(189, 56);
            this._fwBaudRateLabel.Name = "_fwBaudRateLabel";
            this._fwBaudRateLabel.Size = new System.Drawing.Size(61, 13);
            this._fwBaudRateLabel.TabIndex = 14;
            this._fwBaudRateLabel.Text = "Baud Rate:";
            this._fwBaudRateLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _fwBaudRate
            // 
            this._fwBaudRate.Items.AddRange(new object[] {
            "AUTO",
            "9600",
            "14400",
            "19200",
            "38400",
            "57600",
            "115200",
            "230400",
            "250000",
            "460800",
            "500000",
            "921600",
            "1000000",
            "1090909",
            "1263158",
            "1428571",
            "2000000"});
            this._fwBaudRate.Location = new System.Drawing.Point(256, 53);
            this._fwBaudRate.Name = "_fwBaudRate";
            this._fwBaudRate.Size = new System.Drawing.Size(72, 21);
            this._fwBaudRate.TabIndex = 15;
            this._fwBaudRate.Text = "AUTO";
            this._fwBaudRate.TextChanged += new System.EventHandler(this.ComboBoxWithAuto_TextChanged);
            this._fwBaudRate.Validated += new System.EventHandler(this._fwBaudRate_Validated);
            // 
            // _connectionGroup
            // 
            this._connectionGroup.Controls.Add(this._connectionTypeLabel);
            this._connectionGroup.Controls.Add(this._connectionType);
            this._connectionGroup.Controls.Add(this._fwBaudRateLabel);
            this._connectionGroup.Controls.Add(this._comPortLabel);
            this._connectionGroup.Controls.Add(this._comPort);
            this._connectionGroup.Controls.Add(this._fwBaudRate);
            this._connectionGroup.Controls.Add(this._refreshComPortsButton);
            this._connectionGroup.Location = new System.Drawing.Point(12, 74);
            this._connectionGroup.Name = "_connectionGroup";
            this._connectionGroup.Size = new System.Drawing.Size(351, 88);
            this._connectionGroup.TabIndex = 15;
            this._connectionGroup.TabStop = false;
            this._connectionGroup.Text = "Connection";
            // 
            // _connectionTypeLabel
            // 
            this._connectionTypeLabel.AutoSize = true;
            this._connectionTypeLabel.Location = new System.Drawing.Point(29, 26);
            this._connectionTypeLabel.Name = "_connectionTypeLabel";
            this._connectionTypeLabel.Size = new System.Drawing.Size(34, 13);
            this._connectionTypeLabel.TabIndex = 17;
            this._connectionTypeLabel.Text = "Type:";
            this._connectionTypeLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _connectionType
            // 
            this._connectionType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._connectionType.Items.AddRange(new object[] {
            "COM Port",
            "TCP/IP"});
            this._connectionType.Location = new System.Drawing.Point(69, 23);
            this._connectionType.Name = "_connectionType";
            this._connectionType.Size = new System.Drawing.Size(101, 21);
            this._connectionType.TabIndex = 16;
            this._connectionType.SelectedIndexChanged += new System.EventHandler(this._connectionType_SelectedIndexChanged);
            // 
            // _comPortLabel
            // 
            this._comPortLabel.AutoSize = true;
            this._comPortLabel.Location = new System.Drawing.Point(7, 56);
            this._comPortLabel.Name = "_comPortLabel";
            this._comPortLabel.Size = new System.Drawing.Size(56, 13);
            this._comPortLabel.TabIndex = 15;
            this._comPortLabel.Text = "COM Port:";
            this._comPortLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _getDeviceInfoButton
            // 
            this._getDeviceInfoButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this._getDeviceInfoButton.Enabled = false;
            this._getDeviceInfoButton.Location = new System.Drawing.Point(385, 154);
            this._getDeviceInfoButton.Name = "_getDeviceInfoButton";
            this._getDeviceInfoButton.Size = new System.Drawing.Size(124, 45);
            this._getDeviceInfoButton.TabIndex = 16;
            this._getDeviceInfoButton.Text = "&Get Device Info";
            this._getDeviceInfoButton.UseVisualStyleBackColor = true;
            // 
            // _saveLogButton
            // 
            this._saveLogButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._saveLogButton.Location = new System.Drawing.Point(385, 356);
            this._saveLogButton.Name = "_saveLogButton";
            this._saveLogButton.Size = new System.Drawing.Size(124, 45);
            this._saveLogButton.TabIndex = 17;
            this._saveLogButton.Text = "Save &Log";
            this._saveLogButton.UseVisualStyleBackColor = true;
            this._saveLogButton.Click += new System.EventHandler(this._saveLogButton_Click);
            // 
            // _settingsButton
            // 
            this._settingsButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._settingsButton.Location = new System.Drawing.Point(385, 296);
            this._settingsButton.Name = "_settingsButton";
            this._settingsButton.Size = new System.Drawing.Size(124, 45);
            this._settingsButton.TabIndex = 18;
            this._settingsButton.Text = "&Settings";
            this._settingsButton.UseVisualStyleBackColor = true;
            this._settingsButton.Click += new System.EventHandler(this._settingsButton_Click);
            // 
            // ConnectionString
            // 
            this.ConnectionString.AutoSize = true;
            this.ConnectionString.Location = new System.Drawing.Point(19, 49);
            this.ConnectionString.Name = "ConnectionString";
            this.ConnectionString.Size = new System.Drawing.Size(0, 13);
            this.ConnectionString.TabIndex = 19;
            // 
            // MainWnd
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(521, 496);
            this.Controls.Add(this.ConnectionString);
            this.Controls.Add(this._settingsButton);
            this.Controls.Add(this._saveLogButton);
            this.Controls.Add(this._getDeviceInfoButton);
            this.Controls.Add(this._connectionGroup);
            this.Controls.Add(this.fwFileLabel);
            this.Controls.Add(this.fwFilePathBox);
            this.Controls.Add(this.fwFileBrowseButton);
            this.Controls.Add(this._uploadButton);
            this.Controls.Add(this._exitButton);
            this.Controls.Add(this.logTextBox);
            this.Controls.Add(this.statusStrip);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(530, 452);
            this.Name = "MainWnd";
            this.Text = "BridaVan";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainWnd_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainWnd_FormClosed);
            this.Load += new System.EventHandler(this.MainWnd_Load);
            this.Shown += new System.EventHandler(this.MainWnd_Shown);
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this._connectionGroup.ResumeLayout(false);
            this._connectionGroup.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label fwFileLabel;
        private System.Windows.Forms.TextBox fwFilePathBox;
        private System.Windows.Forms.Button fwFileBrowseButton;
        private System.Windows.Forms.ComboBox _comPort;
        private System.Windows.Forms.Button _refreshComPortsButton;
        private System.Windows.Forms.Button _uploadButton;
        private System.Windows.Forms.Button _exitButton;
        private System.Windows.Forms.RichTextBox logTextBox;
        private System.Windows.Forms.StatusStrip statusStrip;
        private System.Windows.Forms.ToolStripStatusLabel statusLabel;
        private System.Windows.Forms.ToolStripProgressBar progressBar;
        private System.Windows.Forms.OpenFileDialog browseFwFileDialog;
        private System.ComponentModel.BackgroundWorker comPortValidator;
        private System.Windows.Forms.ToolStripStatusLabel statusStripPad;
        private System.Windows.Forms.Label _fwBaudRateLabel;
        private System.Windows.Forms.ComboBox _fwBaudRate;
        private System.Windows.Forms.GroupBox _connectionGroup;
        private System.Windows.Forms.Button _getDeviceInfoButton;
        private System.Windows.Forms.Button _saveLogButton;
        private System.Windows.Forms.Button _settingsButton;
        private System.Windows.Forms.Label _comPortLabel;
        private System.Windows.Forms.Label _connectionTypeLabel;
        internal System.Windows.Forms.Label ConnectionString;
        internal System.Windows.Forms.ComboBox _connectionType;
    }
}
