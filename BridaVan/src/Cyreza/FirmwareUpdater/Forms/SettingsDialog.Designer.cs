namespace Cyreza.FirmwareUpdater.Forms
{
    partial class SettingsDialog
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
            this._okButton = new System.Windows.Forms.Button();
            this._cancelButton = new System.Windows.Forms.Button();
            this._defaultsButton = new System.Windows.Forms.Button();
            this._chunkSizeLabel = new System.Windows.Forms.Label();
            this._chunkSize = new System.Windows.Forms.TextBox();
            this._blBaudRateLabel = new System.Windows.Forms.Label();
            this._minTxTimeoutLabel = new System.Windows.Forms.Label();
            this._minRxTimeoutLabel = new System.Windows.Forms.Label();
            this._minRxTimeoutOnConnectLabel = new System.Windows.Forms.Label();
            this._maxTxRetriesLabel = new System.Windows.Forms.Label();
            this._maxRxRetriesLabel = new System.Windows.Forms.Label();
            this._validateComPortsLabel = new System.Windows.Forms.Label();
            this._logLevelLabel = new System.Windows.Forms.Label();
            this._minTxTimeout = new System.Windows.Forms.TextBox();
            this._minRxTimeout = new System.Windows.Forms.TextBox();
            this._minRxTimeoutOnConnect = new System.Windows.Forms.TextBox();
            this._maxTxRetries = new System.Windows.Forms.TextBox();
            this._maxRxRetries = new System.Windows.Forms.TextBox();
            this._firmwareUploadGroup = new System.Windows.Forms.GroupBox();
            this._blBaudRate = new System.Windows.Forms.ComboBox();
            this._communicationGroup = new System.Windows.Forms.GroupBox();
            this._connectRetriesLabel = new System.Windows.Forms.Label();
            this._connectRetries = new System.Windows.Forms.TextBox();
            this._applicationGroup = new System.Windows.Forms.GroupBox();
            this._logLevel = new System.Windows.Forms.ComboBox();
            this._validateComPorts = new System.Windows.Forms.CheckBox();
            this._saveFwFileLocation = new System.Windows.Forms.CheckBox();
            this._saveFwFileLocationLabel = new System.Windows.Forms.Label();
            this._firmwareUploadGroup.SuspendLayout();
            this._communicationGroup.SuspendLayout();
            this._applicationGroup.SuspendLayout();
            this.SuspendLayout();
            // 
            // _okButton
            // 
            this._okButton.Location = new System.Drawing.Point(310, 18);
            this._okButton.Name = "_okButton";
            this._okButton.Size = new System.Drawing.Size(108, 39);
            this._okButton.TabIndex = 3;
            this._okButton.Text = "OK";
            this._okButton.UseVisualStyleBackColor = true;
            this._okButton.Click += new System.EventHandler(this._okButton_Click);
            // 
            // _cancelButton
            // 
            this._cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._cancelButton.Location = new System.Drawing.Point(310, 63);
            this._cancelButton.Name = "_cancelButton";
            this._cancelButton.Size = new System.Drawing.Size(108, 39);
            this._cancelButton.TabIndex = 4;
            this._cancelButton.Text = "Cancel";
            this._cancelButton.UseVisualStyleBackColor = true;
            // 
            // _defaultsButton
            // 
            this._defaultsButton.Location = new System.Drawing.Point(310, 367);
            this._defaultsButton.Name = "_defaultsButton";
            this._defaultsButton.Size = new System.Drawing.Size(108, 39);
            this._defaultsButton.TabIndex = 5;
            this._defaultsButton.Text = "Reset to Defaults";
            this._defaultsButton.UseVisualStyleBackColor = true;
            this._defaultsButton.Click += new System.EventHandler(this._defaultsButton_Click);
            // 
            // _chunkSizeLabel
            // 
            this._chunkSizeLabel.AutoSize = true;
            this._chunkSizeLabel.Location = new System.Drawing.Point(33, 58);
            this._chunkSizeLabel.Name = "_chunkSizeLabel";
            this._chunkSizeLabel.Size = new System.Drawing.Size(64, 13);
            this._chunkSizeLabel.TabIndex = 2;
            this._chunkSizeLabel.Text = "Chunk Size:";
            // 
            // _chunkSize
            // 
            this._chunkSize.Location = new System.Drawing.Point(103, 55);
            this._chunkSize.MaxLength = 4;
            this._chunkSize.Name = "_chunkSize";
            this._chunkSize.Size = new System.Drawing.Size(49, 20);
            this._chunkSize.TabIndex = 3;
            this._chunkSize.Text = "8192";
            this._chunkSize.TextChanged += new System.EventHandler(this.numericTextBox_TextChanged);
            this._chunkSize.Validated += new System.EventHandler(this._chunkSize_Validated);
            this._chunkSize.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.numericTextBox_KeyPress);
            // 
            // _blBaudRateLabel
            // 
            this._blBaudRateLabel.AutoSize = true;
            this._blBaudRateLabel.Location = new System.Drawing.Point(20, 31);
            this._blBaudRateLabel.Name = "_blBaudRateLabel";
            this._blBaudRateLabel.Size = new System.Drawing.Size(77, 13);
            this._blBaudRateLabel.TabIndex = 0;
            this._blBaudRateLabel.Text = "BL Baud Rate:";
            // 
            // _minTxTimeoutLabel
            // 
            this._minTxTimeoutLabel.AutoSize = true;
            this._minTxTimeoutLabel.Location = new System.Drawing.Point(14, 26);
            this._minTxTimeoutLabel.Name = "_minTxTimeoutLabel";
            this._minTxTimeoutLabel.Size = new System.Drawing.Size(83, 13);
            this._minTxTimeoutLabel.TabIndex = 0;
            this._minTxTimeoutLabel.Text = "Min Tx Timeout:";
            // 
            // _minRxTimeoutLabel
            // 
            this._minRxTimeoutLabel.AutoSize = true;
            this._minRxTimeoutLabel.Location = new System.Drawing.Point(13, 52);
            this._minRxTimeoutLabel.Name = "_minRxTimeoutLabel";
            this._minRxTimeoutLabel.Size = new System.Drawing.Size(84, 13);
            this._minRxTimeoutLabel.TabIndex = 2;
            this._minRxTimeoutLabel.Text = "Min Rx Timeout:";
            // 
            // _minRxTimeoutOnConnectLabel
            // 
            this._minRxTimeoutOnConnectLabel.AutoSize = true;
            this._minRxTimeoutOnConnectLabel.Location = new System.Drawing.Point(156, 52);
            this._minRxTimeoutOnConnectLabel.Name = "_minRxTimeoutOnConnectLabel";
            this._minRxTimeoutOnConnectLabel.Size = new System.Drawing.Size(65, 13);
            this._minRxTimeoutOnConnectLabel.TabIndex = 4;
            this._minRxTimeoutOnConnectLabel.Text = "on Connect:";
            this._minRxTimeoutOnConnectLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // _maxTxRetriesLabel
            // 
            this._maxTxRetriesLabel.AutoSize = true;
            this._maxTxRetriesLabel.Location = new System.Drawing.Point(16, 78);
            this._maxTxRetriesLabel.Name = "_maxTxRetriesLabel";
            this._maxTxRetriesLabel.Size = new System.Drawing.Size(81, 13);
            this._maxTxRetriesLabel.TabIndex = 6;
            this._maxTxRetriesLabel.Text = "Max Tx Retries:";
            // 
            // _maxRxRetriesLabel
            // 
            this._maxRxRetriesLabel.AutoSize = true;
            this._maxRxRetriesLabel.Location = new System.Drawing.Point(15, 104);
            this._maxRxRetriesLabel.Name = "_maxRxRetriesLabel";
            this._maxRxRetriesLabel.Size = new System.Drawing.Size(82, 13);
            this._maxRxRetriesLabel.TabIndex = 8;
            this._maxRxRetriesLabel.Text = "Max Rx Retries:";
            // 
            // _validateComPortsLabel
            // 
            this._validateComPortsLabel.AutoSize = true;
            this._validateComPortsLabel.Location = new System.Drawing.Point(30, 30);
            this._validateComPortsLabel.Name = "_validateComPortsLabel";
            this._validateComPortsLabel.Size = new System.Drawing.Size(102, 13);
            this._validateComPortsLabel.TabIndex = 0;
            this._validateComPortsLabel.Text = "Validate COM Ports:";
            // 
            // _logLevelLabel
            // 
            this._logLevelLabel.AutoSize = true;
            this._logLevelLabel.Location = new System.Drawing.Point(75, 57);
            this._logLevelLabel.Name = "_logLevelLabel";
            this._logLevelLabel.Size = new System.Drawing.Size(57, 13);
            this._logLevelLabel.TabIndex = 2;
            this._logLevelLabel.Text = "Log Level:";
            // 
            // _minTxTimeout
            // 
            this._minTxTimeout.Location = new System.Drawing.Point(103, 23);
            this._minTxTimeout.MaxLength = 4;
            this._minTxTimeout.Name = "_minTxTimeout";
            this._minTxTimeout.Size = new System.Drawing.Size(41, 20);
            this._minTxTimeout.TabIndex = 1;
            this._minTxTimeout.TextChanged += new System.EventHandler(this.numericTextBox_TextChanged);
            this._minTxTimeout.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.numericTextBox_KeyPress);
            // 
            // _minRxTimeout
            // 
            this._minRxTimeout.Location = new System.Drawing.Point(103, 49);
            this._minRxTimeout.MaxLength = 4;
            this._minRxTimeout.Name = "_minRxTimeout";
            this._minRxTimeout.Size = new System.Drawing.Size(41, 20);
            this._minRxTimeout.TabIndex = 3;
            this._minRxTimeout.TextChanged += new System.EventHandler(this.numericTextBox_TextChanged);
            this._minRxTimeout.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.numericTextBox_KeyPress);
            // 
            // _minRxTimeoutOnConnect
            // 
            this._minRxTimeoutOnConnect.Location = new System.Drawing.Point(227, 49);
            this._minRxTimeoutOnConnect.MaxLength = 4;
            this._minRxTimeoutOnConnect.Name = "_minRxTimeoutOnConnect";
            this._minRxTimeoutOnConnect.Size = new System.Drawing.Size(41, 20);
            this._minRxTimeoutOnConnect.TabIndex = 5;
            this._minRxTimeoutOnConnect.TextChanged += new System.EventHandler(this.numericTextBox_TextChanged);
            this._minRxTimeoutOnConnect.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.numericTextBox_KeyPress);
            // 
            // _maxTxRetries
            // 
            this._maxTxRetries.Location = new System.Drawing.Point(103, 75);
            this._maxTxRetries.MaxLength = 2;
            this._maxTxRetries.Name = "_maxTxRetries";
            this._maxTxRetries.Size = new System.Drawing.Size(41, 20);
            this._maxTxRetries.TabIndex = 7;
            this._maxTxRetries.TextChanged += new System.EventHandler(this.numericTextBox_TextChanged);
            this._maxTxRetries.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.numericTextBox_KeyPress);
            // 
            // _maxRxRetries
            // 
            this._maxRxRetries.Location = new System.Drawing.Point(103, 101);
            this._maxRxRetries.MaxLength = 2;
            this._maxRxRetries.Name = "_maxRxRetries";
            this._maxRxRetries.Size = new System.Drawing.Size(41, 20);
            this._maxRxRetries.TabIndex = 9;
            this._maxRxRetries.TextChanged += new System.EventHandler(this.numericTextBox_TextChanged);
            this._maxRxRetries.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.numericTextBox_KeyPress);
            // 
            // _firmwareUploadGroup
            // 
            this._firmwareUploadGroup.Controls.Add(this._blBaudRate);
            this._firmwareUploadGroup.Controls.Add(this._chunkSizeLabel);
            this._firmwareUploadGroup.Controls.Add(this._chunkSize);
            this._firmwareUploadGroup.Controls.Add(this._blBaudRateLabel);
            this._firmwareUploadGroup.Location = new System.Drawing.Point(12, 12);
            this._firmwareUploadGroup.Name = "_firmwareUploadGroup";
            this._firmwareUploadGroup.Size = new System.Drawing.Size(283, 90);
            this._firmwareUploadGroup.TabIndex = 0;
            this._firmwareUploadGroup.TabStop = false;
            this._firmwareUploadGroup.Text = "Firmware Upload";
            // 
            // _blBaudRate
            // 
            this._blBaudRate.FormattingEnabled = true;
            this._blBaudRate.Items.AddRange(new object[] {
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
            this._blBaudRate.Location = new System.Drawing.Point(103, 28);
            this._blBaudRate.Name = "_blBaudRate";
            this._blBaudRate.Size = new System.Drawing.Size(74, 21);
            this._blBaudRate.TabIndex = 1;
            // 
            // _communicationGroup
            // 
            this._communicationGroup.Controls.Add(this._connectRetriesLabel);
            this._communicationGroup.Controls.Add(this._connectRetries);
            this._communicationGroup.Controls.Add(this._minRxTimeout);
            this._communicationGroup.Controls.Add(this._minTxTimeoutLabel);
            this._communicationGroup.Controls.Add(this._minRxTimeoutLabel);
            this._communicationGroup.Controls.Add(this._minRxTimeoutOnConnectLabel);
            this._communicationGroup.Controls.Add(this._maxRxRetries);
            this._communicationGroup.Controls.Add(this._maxTxRetriesLabel);
            this._communicationGroup.Controls.Add(this._maxTxRetries);
            this._communicationGroup.Controls.Add(this._maxRxRetriesLabel);
            this._communicationGroup.Controls.Add(this._minRxTimeoutOnConnect);
            this._communicationGroup.Controls.Add(this._minTxTimeout);
            this._communicationGroup.Location = new System.Drawing.Point(12, 117);
            this._communicationGroup.Name = "_communicationGroup";
            this._communicationGroup.Size = new System.Drawing.Size(283, 159);
            this._communicationGroup.TabIndex = 1;
            this._communicationGroup.TabStop = false;
            this._communicationGroup.Text = "Communication";
            // 
            // _connectRetriesLabel
            // 
            this._connectRetriesLabel.AutoSize = true;
            this._connectRetriesLabel.Location = new System.Drawing.Point(11, 130);
            this._connectRetriesLabel.Name = "_connectRetriesLabel";
            this._connectRetriesLabel.Size = new System.Drawing.Size(86, 13);
            this._connectRetriesLabel.TabIndex = 10;
            this._connectRetriesLabel.Text = "Connect Retries:";
            this._connectRetriesLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // _connectRetries
            // 
            this._connectRetries.Location = new System.Drawing.Point(103, 127);
            this._connectRetries.MaxLength = 4;
            this._connectRetries.Name = "_connectRetries";
            this._connectRetries.Size = new System.Drawing.Size(41, 20);
            this._connectRetries.TabIndex = 11;
            this._connectRetries.TextChanged += new System.EventHandler(this.numericTextBox_TextChanged);
            this._connectRetries.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.numericTextBox_KeyPress);
            // 
            // _applicationGroup
            // 
            this._applicationGroup.Controls.Add(this._saveFwFileLocation);
            this._applicationGroup.Controls.Add(this._saveFwFileLocationLabel);
            this._applicationGroup.Controls.Add(this._logLevel);
            this._applicationGroup.Controls.Add(this._validateComPorts);
            this._applicationGroup.Controls.Add(this._validateComPortsLabel);
            this._applicationGroup.Controls.Add(this._logLevelLabel);
            this._applicationGroup.Location = new System.Drawing.Point(12, 291);
            this._applicationGroup.Name = "_applicationGroup";
            this._applicationGroup.Size = new System.Drawing.Size(283, 115);
            this._applicationGroup.TabIndex = 2;
            this._applicationGroup.TabStop = false;
            this._applicationGroup.Text = "Application";
            // 
            // _logLevel
            // 
            this._logLevel.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._logLevel.FormattingEnabled = true;
            this._logLevel.Items.AddRange(new object[] {
            "Info",
            "Debug",
            "Trace"});
            this._logLevel.Location = new System.Drawing.Point(137, 54);
            this._logLevel.Name = "_logLevel";
            this._logLevel.Size = new System.Drawing.Size(74, 21);
            this._logLevel.TabIndex = 3;
            // 
            // _validateComPorts
            // 
            this._validateComPorts.AutoSize = true;
            this._validateComPorts.Location = new System.Drawing.Point(137, 30);
            this._validateComPorts.Name = "_validateComPorts";
            this._validateComPorts.Size = new System.Drawing.Size(15, 14);
            this._validateComPorts.TabIndex = 1;
            this._validateComPorts.UseVisualStyleBackColor = true;
            // 
            // _saveFwFileLocation
            // 
            this._saveFwFileLocation.AutoSize = true;
            this._saveFwFileLocation.Location = new System.Drawing.Point(137, 86);
            this._saveFwFileLocation.Name = "_saveFwFileLocation";
            this._saveFwFileLocation.Size = new System.Drawing.Size(15, 14);
            this._saveFwFileLocation.TabIndex = 5;
            this._saveFwFileLocation.UseVisualStyleBackColor = true;
            // 
            // _saveFwFileLocationLabel
            // 
            this._saveFwFileLocationLabel.AutoSize = true;
            this._saveFwFileLocationLabel.Location = new System.Drawing.Point(14, 86);
            this._saveFwFileLocationLabel.Name = "_saveFwFileLocationLabel";
            this._saveFwFileLocationLabel.Size = new System.Drawing.Size(118, 13);
            this._saveFwFileLocationLabel.TabIndex = 4;
            this._saveFwFileLocationLabel.Text = "Save FW File Location:";
            // 
            // SettingsDialog
            // 
            this.AcceptButton = this._okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this._cancelButton;
            this.ClientSize = new System.Drawing.Size(433, 418);
            this.Controls.Add(this._applicationGroup);
            this.Controls.Add(this._communicationGroup);
            this.Controls.Add(this._firmwareUploadGroup);
            this.Controls.Add(this._defaultsButton);
            this.Controls.Add(this._cancelButton);
            this.Controls.Add(this._okButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SettingsDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Settings";
            this._firmwareUploadGroup.ResumeLayout(false);
            this._firmwareUploadGroup.PerformLayout();
            this._communicationGroup.ResumeLayout(false);
            this._communicationGroup.PerformLayout();
            this._applicationGroup.ResumeLayout(false);
            this._applicationGroup.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Button _okButton;
        private System.Windows.Forms.Button _cancelButton;
        private System.Windows.Forms.Button _defaultsButton;
        private System.Windows.Forms.Label _chunkSizeLabel;
        private System.Windows.Forms.TextBox _chunkSize;
        private System.Windows.Forms.Label _blBaudRateLabel;
        private System.Windows.Forms.Label _minTxTimeoutLabel;
        private System.Windows.Forms.Label _minRxTimeoutLabel;
        private System.Windows.Forms.Label _minRxTimeoutOnConnectLabel;
        private System.Windows.Forms.Label _maxTxRetriesLabel;
        private System.Windows.Forms.Label _maxRxRetriesLabel;
        private System.Windows.Forms.Label _validateComPortsLabel;
        private System.Windows.Forms.Label _logLevelLabel;
        private System.Windows.Forms.TextBox _minTxTimeout;
        private System.Windows.Forms.TextBox _minRxTimeout;
        private System.Windows.Forms.TextBox _minRxTimeoutOnConnect;
        private System.Windows.Forms.TextBox _maxTxRetries;
        private System.Windows.Forms.TextBox _maxRxRetries;
        private System.Windows.Forms.GroupBox _firmwareUploadGroup;
        private System.Windows.Forms.GroupBox _communicationGroup;
        private System.Windows.Forms.GroupBox _applicationGroup;
        private System.Windows.Forms.ComboBox _blBaudRate;
        private System.Windows.Forms.ComboBox _logLevel;
        private System.Windows.Forms.CheckBox _validateComPorts;
        private System.Windows.Forms.Label _connectRetriesLabel;
        private System.Windows.Forms.TextBox _connectRetries;
        private System.Windows.Forms.CheckBox _saveFwFileLocation;
        private System.Windows.Forms.Label _saveFwFileLocationLabel;
    }
}
