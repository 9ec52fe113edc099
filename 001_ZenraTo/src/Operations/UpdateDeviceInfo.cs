using Cyreza.EllaNor;

namespace ZenraTo.Operations {
    sealed internal class GetDeviceInfo : Operation {
        private const int deviceInfoRequests = 8;
        private int deviceInfoRequestIndex;
        public DeviceInfo DeviceInfo { get; private set; }

        public GetDeviceInfo(Comm comm) : base(comm) { }

        protected override void StartOperation() {
            if (!Comm.IsOpen) {
                throw new System.InvalidOperationException("Device is not connected.");
            }

            deviceInfoRequestIndex = 0;
            DeviceInfo = new DeviceInfo();
            // The chain always begins with the bootloader version, because later steps branch on
            // it.
            BeginSendCommand(Command.GetVersion, 0);
        }

        protected override bool HandleResponse(DeviceResponse response) {
            if (base.HandleResponse(response)) return true;

            // A NACK to any request ends the whole operation, and no partial details are returned
            // as success.
            if (response.IsNack) {
                OperationFinished(OperationErrorType.DeviceComm, "Device responded with an unexpected " + response.GetErrorCode() + " error.");
                return true;
            }

            // The counter climbs by one per response against a total of 8, which only the full
            // chain reaches; shorter chains finish before the bar fills.
            OperationProgressUpdate(++deviceInfoRequestIndex, 0, deviceInfoRequests);

            // Each response sends the next request, so requests run strictly one at a time and in
            // this order.
            switch (response.Command) {
                case Command.GetVersion: {
                        DeviceInfo.BootloaderVersion = response.GetVersion();
                        SendCommand(Command.IsDeviceInitialized, 0);
                        break;
                    }

                case Command.IsDeviceInitialized: {
                        DeviceInfo.IsInitialized = response.GetIsDeviceInitialized();
                        // Old bootloaders below packed version 0x0100 on an uninitialized device
                        // report only version and init state, so the chain stops here.
                        if (DeviceInfo.IsInitialized || DeviceInfo.BootloaderVersion.Packed >= 0x0100) {
                            SendCommand(Command.GetDeviceID, 0);
                        } else {
                            OperationSuccess();
                        }
                        break;
                    }

                case Command.GetDeviceID: {
                        DeviceInfo.ID = response.GetDeviceId();
                        // Only bootloaders at packed version 0x0100 or later answer the name
                        // request; older ones go straight to the firmware validity check.
                        if (DeviceInfo.BootloaderVersion.Packed >= 0x0100) {
                            SendCommand(Command.GetDeviceName, 0);
                        } else {
                            SendCommand(Command.IsUserFWValid, 0);
                        }
                        break;
                    }

                case Command.GetDeviceName: {
                        DeviceInfo.DeviceName = response.GetDeviceName();
                        SendCommand(Command.IsUserFWValid, 0);
                        break;
                    }

                case Command.IsUserFWValid: {
                        DeviceInfo.ValidFirmwarePresent = response.GetIsUserFwValid();
                        // Revision, setup date and serial number are only requested from an
                        // initialized device, so they remain unset otherwise.
                        if (DeviceInfo.IsInitialized) {
                            SendCommand(Command.GetHWRevision, 0);
                        } else {
                            OperationSuccess();
                        }
                        break;
                    }

                case Command.GetHWRevision: {
                        DeviceInfo.HWRevision = response.GetHWRevision();
                        SendCommand(Command.GetInitDateTime, 0);
                        break;
                    }

                case Command.GetInitDateTime: {
                        DeviceInfo.InitDateTime = response.GetInitDateTime();
                        SendCommand(Command.GetSerialNumber, 0);
                        break;
                    }

                case Command.GetSerialNumber: {
                        DeviceInfo.SerialNumber = response.GetSerialNumber();
                        OperationSuccess();
                        break;
                    }

                default:
                    OperationFinished(OperationErrorType.DeviceComm, "Unexpected response to command " + response.Command + " received. Command " + response.Command + " was not sent.");
                    break;
            }

            return true;
        }
    }
}
