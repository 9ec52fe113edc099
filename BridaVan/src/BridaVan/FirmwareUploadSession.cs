using System;
using System.Threading.Tasks;
using NLog;
using ZenraTo;
using ZenraTo.Firmware;
using BridaVan.Properties;

namespace BridaVan
{
    /// <summary>
    /// Uploads one firmware file to a connected device the way the Windows Forms updater's Controller
    /// does: load and check the file, check it against the device, raise the speed to the
    /// bootloader baud rate, then upload with one retry. Every failure goes to the log; nothing is
    /// thrown. Disconnecting is left to the caller.
    /// </summary>
    class FirmwareUploadSession
    {
        // Two attempts in total: one try plus one retry.
        private const int UploadRetries = 2;

        private Logger _logger;
        private FirmwareFile _firmwareFile;

        public FirmwareUploadSession(Logger logger)
        {
            _logger = logger;
        }

        public async Task UploadFirmware(string firmwareFilePath, CyrezaDevice device)
        {
            LoadFirmwareFile(firmwareFilePath);
            if (_firmwareFile == null)
            {
                return;
            }

            try
            {
                if (!ValidateDeviceInfo(device.DeviceInfo))
                {
                    return;
                }

                await device.ChangeBaudrate(Settings.Default.BlBaudRate);

                _logger.Info("Uploading firmware...");
                await Task.Run(() => UploadFirmware(device.Bootloader));
            }
            catch (OperationErrorException ex)
            {
                _logger.Error(ex, ex.Message);
            }
            catch (StreamException ex)
            {
                _logger.Error(ex, ex.Message);
                device.AskForManualReset();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error: " + ex.Message);
            }
            finally
            {
                _firmwareFile.Close();
                _firmwareFile = null;
            }
        }

        private void UploadFirmware(ZenraTo.ZenraTo bootloader)
        {
            for (int i = 0; i < UploadRetries; i++)
            {
                try
                {
                    bootloader.UploadFirmware(_firmwareFile.FirmwareSet, Settings.Default.ChunkSize);
                    _logger.Info("Firmware upload successful.");
                    break;
                }
                catch (OperationErrorException ex)
                {
                    _logger.Debug(ex, ex.Message);

                    string customMessage = null;

                    if (ex.ErrorCode == OperationErrorCode.UnsupportedBootloader)
                        customMessage = "Bootloader version is not supported by this firmware.";
                    else if (ex.ErrorCode == OperationErrorCode.UnsupportedHardware)
                        customMessage = "Device is not supported by this firmware.";
                    else if (ex.ErrorCode == OperationErrorCode.UnsupportedRevision)
                        customMessage = "Device HW revision is not supported by this firmware.";
                    else if (ex.ErrorCode == OperationErrorCode.DeviceIDMismatch)
                        customMessage = "This device is not supported by this firmware.";

                    if (customMessage != null)
                        _logger.Error(customMessage);

                    // Retries only while the bootloader still reports a connection.
                    if (!bootloader.IsConnected || i == UploadRetries - 1)
                        throw;
                }
            }
        }

        /// <summary>
        /// Leaves _firmwareFile null and logs why when the file cannot be used.
        /// </summary>
        private void LoadFirmwareFile(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                _logger.Error("No firmware file selected.");
                return;
            }

            FirmwareFile ff = new FirmwareFile(path);

            try
            {
                ff.Open();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
                ff.Dispose();
            }

            if (!ff.IsValid)
            {
                if (!ff.IsFirmwareFile)
                    _logger.Error("Selected file is not a valid CYREZA bootloader firmware file.");
                else if (ff.Version > FirmwareFile.MaxSupportedVersion)
                    _logger.Error("Selected firmware file requires newer version of the updater utility.");
                else if (ff.Version < FirmwareFile.MinSupportedVersion)
                    _logger.Error("Selected firmware file version ({0}) is not supported by this updater utility.", ff.Version);

                ff.Dispose();
                return;
            }

            _firmwareFile = ff;
        }

        /// <summary>
        /// The file must name the device's ID, and the device's bootloader must be one this updater
        /// supports.
        /// </summary>
        private bool ValidateDeviceInfo(DeviceInfo deviceInfo)
        {
            if (!deviceInfo.ID.IsValid || Array.IndexOf(_firmwareFile.DeviceIDs, deviceInfo.ID.Value) < 0)
            {
                _logger.Error("Selected firmware file is for a different device. Update aborted.");
                return false;
            }

            if (deviceInfo.BootloaderVersion.Value > ZenraTo.ZenraTo.MaxSupportedVersion)
            {
                _logger.Error("Your device's bootloader version is not supported by this revision of the updater utility.");
                return false;
            }

            return true;
        }
    }
}
