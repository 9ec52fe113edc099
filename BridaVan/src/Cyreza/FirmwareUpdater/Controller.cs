/*
 * Runs a firmware update for a device from the main window through a bootloader object.
 * PrepareFirmwareUpload loads the selected firmware file, builds a Device for the first of the
 * file's device IDs that yields one (serial port or TCP, as chosen in the window) and copies retry
 * and timeout settings into the bootloader. UploadFirmwareTask then connects, raises the serial
 * baud rate, reads and checks the device info, uploads with up to two attempts, disconnects and
 * releases the device. Fields such as device, firmwareFile and the two upload flags carry state
 * between these calls, and AbortFirmwareUpload stops retries through uploadAborted. Status and
 * progress-bar changes reach the window through mainWnd.Invoke, and failure paths end in
 * ReportFinishedUpload, which also releases the device.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using System.Threading;
using System.IO.Ports;

using NLog;

using Cyreza.FirmwareUpdater.Forms;
using Cyreza.FirmwareUpdater.Properties;
using Cyreza.EllaNor;
using Cyreza.FirmwareUpdate;
using ZenraTo;
using ZenraTo.IO;
using ZenraTo.Firmware;

namespace Cyreza.FirmwareUpdater
{
    /// <summary>
    /// Owns the main window, the bootloader and the per-upload state, and releases them through
    /// IDisposable.
    /// </summary>
    class Controller : IDisposable
    {
        /// <summary>
        /// Created in the constructor with this controller and also handed to the bootloader; the
        /// status helpers below marshal their changes onto it.
        /// </summary>
        private MainWnd mainWnd;
        private ZenraTo.ZenraTo bootloader;
        /// <summary>
        /// Set only by LoadFirmwareFile when the file is valid, so null means no usable file;
        /// UploadFirmwareTask closes and clears it when it ends.
        /// </summary>
        private FirmwareFile firmwareFile;

        /// <summary>
        /// Set by UploadFirmware after the bootloader accepts the firmware; DisconnectDevice passes
        /// it to the window as the final result.
        /// </summary>
        private bool fwUploadSuccessful = false;
        /// <summary>
        /// Cleared by PrepareFirmwareUpload and set by AbortFirmwareUpload; UploadFirmware reads it
        /// to stop retrying.
        /// </summary>
        private bool uploadAborted = false;

        private bool disposed = false;

        /// <summary>
        /// Built by GetComPortDevice or GetTcpDevice; stays null when discovery fails, and
        /// DisposeDevice closes its stream and clears it.
        /// </summary>
        private Device device;

        /// <summary>
        /// Taken from the discoverer for serial connections so that IncreaseBaudrate can change the
        /// rate after connecting.
        /// </summary>
        private SerialPort serialPort;
        private VariableSpeedStream variableStream;

        private static Logger logger = LogManager.GetCurrentClassLogger();

        #region Public Methods

        public bool DeviceIsActive { get { return bootloader.IsActive; } }

        /// <summary>
        /// The window is created first because the bootloader constructor takes it; progress events
        /// are wired once for the controller's lifetime.
        /// </summary>
        public Controller()
        {
            mainWnd = new MainWnd(this);
            bootloader = new ZenraTo.ZenraTo(mainWnd);

            bootloader.ProgressUpdate += bootloader_ProgressUpdate;
        }

        public void RunApp()
        {
            // Blocks the calling thread until the main window closes.
            Application.Run(mainWnd);
        }

        /// <summary>
        /// Generates a Device object but doesn't open the associated stream for COMs
        /// </summary>
        private void GetDeviceStreamButDontOpenIt(ushort deviceID)
        {
            // Index 0 means serial port and 1 means TCP; any other index builds no device.
            if (mainWnd._connectionType.SelectedIndex == 0)
                GetComPortDevice(mainWnd.ComPortName, mainWnd.FwBaudRate, deviceID);
            else if (mainWnd._connectionType.SelectedIndex == 1)
                GetTcpDevice(deviceID);
        }

        /// <summary>
        /// This method is intended to be called by the gui as it does things in specific order.
        /// 
        /// 1. Load firmware file
        /// 2. Generates a Device class out a stored FW ID
        ///
        /// Returns false when it has reported the failure, so no upload is to be started.
        /// </summary>
        public bool PrepareFirmwareUpload()
        {
            // Cleared so that an abort from an earlier run does not cut short this run's retries.
            uploadAborted = false;
            LoadFirmwareFile(mainWnd.FirmwareFilePath);

            // Null means loading or validation failed and the reason has already been logged.
            if (firmwareFile == null)
            {
                ReportFinishedUpload(false);
                return false;
            }

            // Tries the file's IDs in order and keeps the first that yields a device; for IDs {A,
            // B}, if A gives no device, B is tried. Each attempt disposes the previous device
            // first.
            for (var i = 0; i < firmwareFile.DeviceIDs.Length; i++)
            {
                GetDeviceStreamButDontOpenIt(firmwareFile.DeviceIDs[i]);
                if (device != null)
                    break;
            }

            // bootloader.Connect needs both the stream and the resetter, so a device without
            // either is treated as no device.
            if (device == null || device.Stream == null || device.Resetter == null)
            {
                logger.Debug("Device invalid");
                logger.Error("Unable to initialize connection.");
                ReportFinishedUpload(false);
                return false;
            }

            if (bootloader.IsConnected)
            {
                logger.Error("Device is already connected. Restart the updater utility and try again.");
                ReportFinishedUpload(false);
                return false;
            }

            // MaxTxRetries feeds both the transmit retries and the connect transmit retries; with
            // default settings this gives a 50 connect timeout, 2 transmit retries, 1 receive
            // retry and 2 connect resets.
            bootloader.ConnectTimeout = Settings.Default.MinRxTimeoutOnConnect;
            bootloader.MaxTxRetries = Settings.Default.MaxTxRetries;
            bootloader.MaxRxRetries = Settings.Default.MaxRxRetries;
            bootloader.ConnectResetRetries = Settings.Default.ConnectRetries;
            bootloader.ConnectTxRetries = Settings.Default.MaxTxRetries;
            return true;
        }

        /// <summary>
        /// Its object parameter matches a WaitCallback. It needs PrepareFirmwareUpload to have
        /// succeeded first, since it uses device and firmwareFile. Exceptions other than the two
        /// caught types pass to the caller after the finally block.
        /// </summary>
        public void UploadFirmwareTask(object state)
        {
            try
            {
                ConnectToDevice();
                // Connects at the rate passed in from the window and only then switches to the
                // bootloader rate, before any further traffic.
                IncreaseBaudrate();

                DeviceInfo deviceInfo = bootloader.GetDeviceInfo();

                ValidateDeviceInfo(deviceInfo);

                // The argument is the total number of attempts, so one failed attempt may be
                // followed by a single retry.
                UploadFirmware(2);

                // A failed reset is not reported by DisconnectDevice itself.
                if (!DisconnectDevice())
                    ReportFinishedUpload(false);
                // Releases the device on the success path; when DisconnectDevice already reported
                // through ReportFinishedUpload, the device is null and this does nothing.
                DisposeDevice();

                UpdateProgressBarStatus(ProgressBarStatus.Disabled);
            }
            catch (OperationErrorException ex)
            {
                // Covers failures that are not stream errors, such as a rejected device info or a
                // failed upload attempt; these do not ask the user to power-cycle.
                UpdateStatusString("Error");
                UpdateProgressBarStatus(ProgressBarStatus.Disabled);
                logger.Error(ex, ex.Message);
                ReportFinishedUpload(false);
            }
            catch (StreamException ex)
            {
                // A stream error may leave the device mid-update, so the user is asked to reset it
                // by hand before the failure is reported.
                UpdateStatusString("Communication error");
                UpdateProgressBarStatus(ProgressBarStatus.Disabled);
                logger.Error(ex, ex.Message);
                AskForManualReset();
                ReportFinishedUpload(false);
            }
            finally
            {
                // Runs on every path, so the next PrepareFirmwareUpload always reopens the file
                // from disk.
                if (firmwareFile != null)
                {
                    firmwareFile.Close();
                    firmwareFile = null;
                }
            }
        }

        /// <summary>
        /// Uses the device built by PrepareFirmwareUpload; a connect failure asks for a manual
        /// reset and is rethrown.
        /// </summary>
        public void ConnectToDevice()
        {
            logger.Info("Connecting to device...");
            UpdateStatusString("Connecting...");
            UpdateProgressBarStatus(ProgressBarStatus.Normal);
            try
            {
                bootloader.Connect(device.Stream, device.Resetter);
                logger.Info("Connection successfull.");
            }
            catch (OperationErrorException ex)
            {
                logger.Error(ex, "Connection error: " + ex.Message);
                AskForManualReset();
                // Rethrows so that UploadFirmwareTask's handler records the failure and stops the
                // sequence.
                throw;
            }
        }

        /// <param name="uploadRetries">Number of tries to upload firmware after an error</param>
        public void UploadFirmware(int uploadRetries)
        {
            // Each pass is one full upload; a value of 0 makes no attempt and throws nothing.
            for (int i = 0; i < uploadRetries; i++)
            {
                try
                {
                    UpdateStatusString("Uploading Firmware...");
                    bootloader.UploadFirmware(firmwareFile.FirmwareSet, Properties.Settings.Default.ChunkSize);
                    logger.Info("Firmware upload successful.");
                    fwUploadSuccessful = true;
                    break;
                }
                catch (OperationErrorException ex)
                {
                    logger.Debug(ex, ex.Message);

                    string customMessage = null;

                    // Turns the known rejection codes into readable messages; other codes are
                    // logged only at debug level by the line above.
                    if (ex.ErrorCode == OperationErrorCode.UnsupportedBootloader)
                        customMessage = "Bootloader version is not supported by this firmware.";
                    else if (ex.ErrorCode == OperationErrorCode.UnsupportedHardware)
                        customMessage = "Device is not supported by this firmware.";
                    else if (ex.ErrorCode == OperationErrorCode.UnsupportedRevision)
                        customMessage = "Device HW revision is not supported by this firmware.";

                    else if (ex.ErrorCode == OperationErrorCode.DeviceIDMismatch)
                        customMessage = "This device is not supported by this firmware.";

                    if (customMessage != null)
                        logger.Error(customMessage);

                    // Retries only while the bootloader still reports a connection and the user has
                    // not aborted. The last attempt, an abort or a lost link rethrows the original
                    // exception; customMessage is only logged.
                    if (uploadAborted || !bootloader.IsConnected || i == uploadRetries - 1)
                        throw;
                    else
                        continue;
                }
            }
        }

        /// <summary>
        /// Applies only when a serial port exists and is open. The wrapping stream is pointed at
        /// the port's stream and told the new rate, followed by a 300 ms pause before the next
        /// request.
        /// </summary>
        private void IncreaseBaudrate()
        {
            if (serialPort != null && serialPort.IsOpen)
            {
                serialPort.BaudRate = Properties.Settings.Default.BlBaudRate;
                variableStream.BaseStream = serialPort.BaseStream;
                variableStream.BaudRate = serialPort.BaudRate;
                Thread.Sleep(300);
            }
        }

        /// <summary>
        /// Runs on the worker thread. Invoke is synchronous, so the worker waits until the user
        /// closes the dialog, and only then is the window told that the upload failed.
        /// </summary>
        private void AskForManualReset()
        {
            logger.Warn("Firmware upload incomplete. User action required: power-cycle the device and retry firmware upload.");

            UpdateStatusString("Connection Error");
            UpdateProgressBarStatus(ProgressBarStatus.Disabled);

            string msgStr = "User action is required to complete the firmware update:" + System.Environment.NewLine + System.Environment.NewLine +
                "1. Unplug all cables from the device" + System.Environment.NewLine +
                "2. Wait at least 10 seconds" + System.Environment.NewLine +
                "3. Plug the device back in" + System.Environment.NewLine +
                "4. Click the ‘Upload Firmware’ button";

            var msgCaption = "User Action Required";

            try
            {
                // Control.Invoke passes exceptions from the UI thread back to this thread (Mono wraps
                // them in a TargetInvocationException), so a missing native library for MessageBoxEx
                // falls back to the standard MessageBox.
                mainWnd.Invoke(new MethodInvoker(() =>
                {
                    MessageBoxEx.Show(mainWnd, msgStr, msgCaption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }));
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex.InnerException is DllNotFoundException)
            {
                mainWnd.Invoke(new MethodInvoker(() =>
                {
                    MessageBox.Show(mainWnd, msgStr, msgCaption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }));
            }


            mainWnd.Invoke(new MethodInvoker(() =>
            {
                mainWnd.ReportFinishedUpload(false);
            }));
        }

        /// <summary>
        /// A baud rate of 0 is replaced with 115200. The previous device is released first, so when
        /// discovery throws an IO or access error, which is logged at debug level, device remains
        /// as DisposeDevice left it.
        /// </summary>
        void GetComPortDevice(string comPortName, int fwBaudRate, ushort deviceID)
        {
            if (fwBaudRate == 0)
                fwBaudRate = 115200;

            DeviceDiscoverer dd = new DeviceDiscoverer();

            // Release references and connections
            DisposeDevice();

            try
            {
                Device result = dd.GetDevice(comPortName, fwBaudRate, deviceID);

                // Kept after discovery so that IncreaseBaudrate can later change the rate on the
                // same port and stream.
                serialPort = dd.SerialPort;
                variableStream = dd.VariableStream;
                device = result;
            }
            catch (System.IO.IOException e)
            {
                logger.Debug(e, e.Message);
            }
            catch (UnauthorizedAccessException e)
            {
                logger.Debug(e, e.Message);
            }
        }

        /// <summary>
        /// Same pattern as GetComPortDevice but over TCP, with no serial port; bootloader operation
        /// errors during discovery are logged at error level rather than debug.
        /// </summary>
        void GetTcpDevice(ushort deviceID)
        {
            DeviceDiscoverer dd = new DeviceDiscoverer();

            // Release references and connections
            DisposeDevice();

            try
            {
                Device result = dd.GetTcpDevice(deviceID);
                // wait for wifly... emperical evidence suggests that this is important
                Thread.Sleep(1000);

                device = result;
            }
            catch (System.IO.IOException e)
            {
                logger.Debug(e, e.Message);
            }
            catch (UnauthorizedAccessException e)
            {
                logger.Debug(e, e.Message);
            }
            catch (OperationErrorException e)
            {
                logger.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Releases the device and then throws NotSupportedException, which none of its handlers
        /// catch, so the exception reaches the caller.
        /// </summary>
        void GetFtdiDevice(ushort deviceID)
        {
            // Release references and connections
            DisposeDevice();

            try
            {
                throw new NotSupportedException("Direct FTDI not currently supported");
            }
            catch (System.IO.IOException e)
            {
                logger.Debug(e, e.Message);
            }
            catch (UnauthorizedAccessException e)
            {
                logger.Debug(e, e.Message);
            }
            catch (OperationErrorException e)
            {
                logger.Error(e, e.Message);
            }

        }

        /// <summary>
        /// Closes the stream, waits 300 ms before anything can open a new connection and clears
        /// device; an exception from closing is only traced.
        /// </summary>
        void DisposeDevice()
        {
            if (device != null)
            {
                try
                {
                    device.Stream.Close();
                    Thread.Sleep(300);
                    device = null;
                }
                catch (Exception e)
                {
                    logger.Trace(e, e.Message);
                }
            }
        }

        /// <summary>
        /// The flag is set before the bootloader is asked to abort, so a failure this causes in
        /// UploadFirmware is rethrown instead of retried. Returns false when the bootloader throws
        /// InvalidOperationException, and the flag stays set.
        /// </summary>
        public bool AbortFirmwareUpload()
        {
            try
            {
                logger.Info("Aborting device update...");

                uploadAborted = true;
                bootloader.AbortCurrentOperation();
            }
            catch (InvalidOperationException ex)
            {
                logger.Debug(ex, "Exception");

                return false;
            }

            return true;
        }

        /// <summary>
        /// Standard dispose pattern; the finalizer is suppressed because all cleanup happens here.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Closes any previous file first, so firmwareFile is null unless the new file is valid. An
        /// exception from Open is logged and the file disposed, and the validity check below then
        /// rejects it.
        /// </summary>
        private void LoadFirmwareFile(string path)
        {
            if (firmwareFile != null)
            {
                firmwareFile.Close();
                firmwareFile = null;
            }

            FirmwareFile ff = new FirmwareFile(path);

            try
            {
                ff.Open();
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
                ff.Dispose();
            }

            if (!ff.IsValid)
            {
                // Logs only the first matching reason; an invalid file that fails none of these
                // three checks is rejected without a message here.
                if (!ff.IsFirmwareFile)
                    logger.Error("Selected file is not a valid CYREZA bootloader firmware file.");
                else if (ff.Version > FirmwareFile.MaxSupportedVersion)
                    logger.Error("Selected firmware file requires newer version of the updater utility.");
                else if (ff.Version < FirmwareFile.MinSupportedVersion)
                    logger.Error("Selected firmware file version ({0}) is not supported by this updater utility.", ff.Version);

                ff.Dispose();
                return;
            }

            firmwareFile = ff;
        }

        /// <summary>
        /// Decides only from the first device ID in the file.
        /// </summary>
        private void LoadFirmwareFileCallback()
        {
            if (DeviceDiscoverer.GetCommunicationMethod(firmwareFile.DeviceIDs[0]) == DeviceCommunicationMethod.Tcp)
                mainWnd.ConnectionString.Text = "Firmware file is for TCP Device";
        }

        /// <summary>
        /// Public and parameterless, unlike the private overload above: loads the file and selects
        /// the connection type from its first device ID. It changes window controls directly, so it
        /// must run on the UI thread.
        /// </summary>
        public void GetDeviceStreamButDontOpenIt()
        {
            LoadFirmwareFile(mainWnd.FirmwareFilePath);

            if (firmwareFile == null)
                return;

            if (DeviceDiscoverer.GetCommunicationMethod(firmwareFile.DeviceIDs[0]) == DeviceCommunicationMethod.Tcp)
                mainWnd._connectionType.SelectedIndex = 1;
            else
                mainWnd._connectionType.SelectedIndex = 0;
            LoadFirmwareFileCallback();
            mainWnd.UpdateUi();
        }

        /// <summary>
        /// Performs one upload attempt after checking that the bootloader is connected and idle;
        /// any exception is logged and turned into false.
        /// </summary>
        private bool StartFirmwareUpload()
        {
            if (!bootloader.IsConnected)
            {
                logger.Error("Device is not connected.");
                return false;
            }

            if (!bootloader.IsIdle)
            {
                logger.Error("Device is busy.");
                return false;
            }

            logger.Info("Uploading firmware...");
            UpdateStatusString("Uploading firmware...");
            UpdateProgressBarStatus(ProgressBarStatus.Normal);

            try
            {
                bootloader.UploadFirmware(firmwareFile.FirmwareSet, Properties.Settings.Default.ChunkSize);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error: " + ex.Message);
                UpdateStatusString("Firmware update error");
                UpdateProgressBarStatus(ProgressBarStatus.Disabled);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns false without reporting anything when the bootloader is not connected or busy.
        /// On a successful disconnect the window receives fwUploadSuccessful, and the device is
        /// released through ReportFinishedUpload.
        /// </summary>
        private bool DisconnectDevice()
        {
            if (!bootloader.IsConnected)
            {
                logger.Error("Device is not connected.");
                return false;
            }

            if (!bootloader.IsIdle)
            {
                logger.Error("Device is busy.");
                return false;
            }

            // The log line appears only after a successful upload, but the status text and
            // progress style change on every call that reaches here.
            if (fwUploadSuccessful)
                logger.Info("Resetting device...");

            UpdateStatusString("Resetting device...");
            UpdateProgressBarStatus(ProgressBarStatus.UnknownDuration);

            try
            {
                bootloader.Disconnect();
                ReportFinishedUpload(fwUploadSuccessful);
            }
            catch (Exception ex)
            {
                // An error during reset is logged as an error only after a successful upload;
                // otherwise it goes to debug.
                if (fwUploadSuccessful)
                    logger.Error(ex, "Error: " + ex.Message);
                else
                    logger.Debug(ex, "Exception");

                UpdateStatusString("Communication error");
                UpdateProgressBarStatus(ProgressBarStatus.Disabled);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Throws OperationErrorException, which UploadFirmwareTask catches, when the bootloader
        /// version is missing or too new, or when the device ID is not among the file's IDs and
        /// IgnoreIdMismatch is false. The name and ID lines prefer the name, and {0:X4} shows an ID
        /// of 258 as 0102.
        /// </summary>
        private void ValidateDeviceInfo(DeviceInfo deviceInfo)
        {
            if (deviceInfo.BootloaderVersion.IsValid)
                logger.Info("Bootloader Version: {0}", deviceInfo.BootloaderVersion.Value);
            else
                throw new OperationErrorException("Device info update error.");

            if (deviceInfo.DeviceName.IsValid)
                logger.Info("Device: {0}", deviceInfo.DeviceName.Value);
            else if (deviceInfo.ID.IsValid)
                logger.Info("Device ID: {0:X4}", deviceInfo.ID.Value);

            if (deviceInfo.HWRevision.IsValid)
                logger.Info("HW Revision: {0}", deviceInfo.HWRevision.Value);

            if (deviceInfo.SerialNumber.IsValid)
                logger.Info("Serial Number: {0}", deviceInfo.SerialNumber.Value);

            if (deviceInfo.ValidFirmwarePresent.IsValid)
                logger.Info("Valid firmware {0}present.", deviceInfo.ValidFirmwarePresent.Value ? "" : "not ");

            // Compares against ID.Value even when ID is not marked valid. For example, file IDs
            // {0x0101, 0x0102} and a device reporting 0x0102 give a match.
            bool hwIdMatch = false;
            for (int i = 0; i < firmwareFile.DeviceIDs.Length; i++)
            {
                if (firmwareFile.DeviceIDs[i] == deviceInfo.ID.Value)
                {
                    hwIdMatch = true;
                    break;
                }
            }

            if (!hwIdMatch)
            {
                if (Properties.Settings.Default.IgnoreIdMismatch)
                    logger.Warn("Selected firmware file is for a different device. Ignoring.");
                else
                    throw new OperationErrorException("Selected firmware file is for a different device. Update aborted.");
            }

            if (deviceInfo.BootloaderVersion.Value > ZenraTo.ZenraTo.MaxSupportedVersion)
                throw new OperationErrorException("Your device's bootloader version is not supported by this revision of the updater utility.");
        }

        /// <summary>
        /// Sets the progress value directly, unlike the status helpers below that go through
        /// Invoke.
        /// </summary>
        void bootloader_ProgressUpdate(object sender, OperationProgressUpdateEventArgs e)
        {
            mainWnd.ProgressBarValue = e.ProgressPercent;
        }

        /// <summary>
        /// Invoke is synchronous, so the calling thread continues only after the window has applied
        /// the new state.
        /// </summary>
        void UpdateProgressBarStatus(ProgressBarStatus status)
        {
            mainWnd.Invoke(new MethodInvoker(() =>
            {
                mainWnd.ProgressBarStatus = status;
            }));
        }

        void UpdateStatusString(string message)
        {
            mainWnd.Invoke(new MethodInvoker(() =>
            {
                mainWnd.StatusString = message;
            }));
        }

        /// <summary>
        /// Notifies the window first and then releases the device, so every failure path that
        /// reports here also closes the connection.
        /// </summary>
        void ReportFinishedUpload(bool success)
        {
            mainWnd.Invoke(new MethodInvoker(() =>
            {
                mainWnd.ReportFinishedUpload(success);
            }));

            // Release references and connections
            DisposeDevice();
        }

        /// <summary>
        /// The disposed flag makes repeated calls do nothing. Managed cleanup disposes the window,
        /// the device connection and any open firmware file.
        /// </summary>
        void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    mainWnd.Dispose();

                    DisposeDevice();
                    if (firmwareFile != null)
                        firmwareFile.Dispose();
                }

                disposed = true;
            }
        }


        #endregion
    }
}
