/*
 * Brings a DeviceInfo up to date by sending the info commands one at a time and waiting for each
 * reply. StartOperation counts the flagged items and starts the chain at the version step. Each
 * reply goes through HandleResponse into HandleStep, which stores the value and calls Request for
 * the next item. Request either sends the command or, for an item that isn't flagged, calls
 * HandleStep again right away with no response. The initialized state and a packed bootloader
 * version of at least 0x0100 decide which later items are read.
 */
using Cyreza.EllaNor;

namespace ZenraTo.Operations {
    /// <summary>
    /// Reads the items of DeviceInfo whose update flag is set; items not flagged keep the values
    /// they hold, and those values still steer the chain.
    /// </summary>
    sealed internal class UpdateDeviceInfo : Operation {
        /// <summary>
        /// Number of flagged items among the eight info commands; used as the progress maximum.
        /// </summary>
        private int deviceInfoRequests;
        /// <summary>
        /// Responses handled so far in this run.
        /// </summary>
        private int deviceInfoRequestIndex;
        public DeviceInfo DeviceInfo { get; private set; }

        public UpdateDeviceInfo(Comm comm, DeviceInfo deviceInfo) : base(comm) {
            DeviceInfo = deviceInfo;
        }

        protected override void StartOperation() {
            if (!Comm.IsOpen) {
                throw new System.InvalidOperationException("Device is not connected.");
            }

            // Both counters are cleared on every start, so progress begins again at zero if the
            // operation is run more than once.
            deviceInfoRequestIndex = 0;
            deviceInfoRequests = 0;
            // ToUpdate sends any command it does not list to the serial number flag, so this list
            // must name each of the eight commands exactly once to count right.
            foreach (Command command in new[] { Command.GetVersion, Command.IsDeviceInitialized, Command.GetDeviceID, Command.GetDeviceName,
                Command.IsUserFWValid, Command.GetHWRevision, Command.GetInitDateTime, Command.GetSerialNumber }) {
                if (ToUpdate(command)) deviceInfoRequests++;
            }
            if (ToUpdate(Command.GetVersion)) {
                BeginSendCommand(Command.GetVersion, CommandProcessingTime.GetDeviceInfo);
            } else {
                // If the version isn't flagged, the chain starts from the version value already
                // held. When nothing is flagged, the whole chain runs here with no request and
                // ends in OperationSuccess.
                HandleStep(Command.GetVersion, null);
            }
        }

        protected override bool HandleResponse(DeviceResponse response) {
            // The base class sees each response first; if it reports the response handled, nothing
            // below runs.
            if (base.HandleResponse(response)) return true;

            if (response.IsNack) {
                OperationFinished(OperationErrorType.DeviceComm, response.GetErrorCode(), "Device responded with an unexpected " + response.GetErrorCode() + " error.");
                return true;
            }

            // The counter climbs by one per response against the number of flagged items, which
            // only the full chain reaches; shorter chains finish before the bar fills.
            OperationProgressUpdate(++deviceInfoRequestIndex, 0, deviceInfoRequests);

            // The command in the response chooses the step. A command outside the chain falls to
            // the default case and ends the operation.
            HandleStep(response.Command, response);
            return true;
        }

        /// <summary>
        /// Stores the value from the response (none when the item was not flagged) and requests the
        /// next item, so requests run strictly one at a time and in this order.
        /// </summary>
        private void HandleStep(Command command, DeviceResponse response) {
            switch (command) {
                case Command.GetVersion: {
                        if (response != null) DeviceInfo.BootloaderVersion.Value = response.GetVersion();
                        Request(Command.IsDeviceInitialized);
                        break;
                    }

                case Command.IsDeviceInitialized: {
                        if (response != null) DeviceInfo.IsInitialized.Value = response.GetIsDeviceInitialized();
                        // An initialized device, or one with a packed version of at least 0x0100,
                        // goes on. For example, not initialized with 0x0100 still reads the ID,
                        // while not initialized with 0x00FF stops here.
                        if (DeviceInfo.IsInitialized.Value || DeviceInfo.BootloaderVersion.Value.Packed >= 0x0100) {
                            Request(Command.GetDeviceID);
                        } else {
                            OperationSuccess();
                        }
                        break;
                    }

                case Command.GetDeviceID: {
                        if (response != null) DeviceInfo.ID.Value = response.GetDeviceID();
                        // Older bootloaders skip the device name and go straight to the firmware
                        // check.
                        if (DeviceInfo.BootloaderVersion.Value.Packed >= 0x0100) {
                            Request(Command.GetDeviceName);
                        } else {
                            Request(Command.IsUserFWValid);
                        }
                        break;
                    }

                case Command.GetDeviceName: {
                        if (response != null) DeviceInfo.DeviceName.Value = response.GetDeviceName();
                        Request(Command.IsUserFWValid);
                        break;
                    }

                case Command.IsUserFWValid: {
                        if (response != null) DeviceInfo.ValidFirmwarePresent.Value = response.GetIsUserFwValid();
                        // Hardware revision, init time and serial number are read only for
                        // initialized devices, judged by the stored value if IsInitialized was not
                        // refreshed.
                        if (DeviceInfo.IsInitialized.Value) {
                            Request(Command.GetHWRevision);
                        } else {
                            OperationSuccess();
                        }
                        break;
                    }

                case Command.GetHWRevision: {
                        if (response != null) DeviceInfo.HWRevision.Value = response.GetHWRevision();
                        Request(Command.GetInitDateTime);
                        break;
                    }

                case Command.GetInitDateTime: {
                        if (response != null) DeviceInfo.InitDateTime.Value = response.GetInitDateTime();
                        Request(Command.GetSerialNumber);
                        break;
                    }

                case Command.GetSerialNumber: {
                        if (response != null) DeviceInfo.SerialNumber.Value = response.GetSerialNumber();
                        OperationSuccess();
                        break;
                    }

                default:
                    // Reached for a response whose command is not one of the info steps.
                    OperationFinishedUnexpectedResponseError(command);
                    break;
            }
        }

        /// <summary>Sends the request for a flagged item, or goes on with the value held.</summary>
        private void Request(Command command) {
            // Skipped items call HandleStep directly, so a run of unflagged items moves through
            // the chain by recursion without waiting for the device.
            if (ToUpdate(command)) {
                SendCommand(command, CommandProcessingTime.GetDeviceInfo);
            } else {
                HandleStep(command, null);
            }
        }

        private bool ToUpdate(Command command) {
            switch (command) {
                case Command.GetVersion: return DeviceInfo.BootloaderVersion.ToUpdate;
                case Command.IsDeviceInitialized: return DeviceInfo.IsInitialized.ToUpdate;
                case Command.GetDeviceID: return DeviceInfo.ID.ToUpdate;
                case Command.GetDeviceName: return DeviceInfo.DeviceName.ToUpdate;
                case Command.IsUserFWValid: return DeviceInfo.ValidFirmwarePresent.ToUpdate;
                case Command.GetHWRevision: return DeviceInfo.HWRevision.ToUpdate;
                case Command.GetInitDateTime: return DeviceInfo.InitDateTime.ToUpdate;
                // Also covers GetSerialNumber itself.
                default: return DeviceInfo.SerialNumber.ToUpdate;
            }
        }
    }
}
