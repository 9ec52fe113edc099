/*
 * Turns a raw packet from the device into a response object. The DeviceResponse constructor parses
 * it first, then the command code it holds selects a command-specific subclass, which copies the
 * parsed fields and checks the data length for that command. Codes with no case here go to the
 * virtual GetExtendedDevice, which returns the plain parsed response unless a derived factory
 * overrides it. A subclass can mark the response invalid, so callers still need to check IsValid,
 * IsAck or IsNack on the result.
 */
using System.Linq;
using ZenraTo.Commands;

namespace ZenraTo.Responses
{
    /// <summary>
    /// A factory for creating device response objects.
    /// Can be derived to handle device specific responses.
    /// </summary>
    public class DeviceResponseFactory
    {
        public DeviceResponseFactory() { }

        /// <summary>
        /// Parses a packet received from device into response object.
        /// For device specific commands, use derived class.
        /// </summary>
        /// <param name="packet"></param>
        public DeviceResponse PacketToResponse(byte[] packet)
        {
            // The base constructor does not throw on bad input. A null, short or malformed packet
            // yields a response with IsValid false. When the packet had at least two bytes,
            // Command is still set from the low six bits of the first byte.
            var response = new DeviceResponse(packet);
            DeviceResponse specificResponse = null;

            // Dispatch uses only the command code, so an invalid response is still wrapped in its
            // command's subclass. Each subclass constructor throws ArgumentException for a code
            // other than its own, so every case must pair the matching enum value and class.
            switch (response.Command)
            {
                case (byte)Commands.Command.Connect:
                    specificResponse = new ConnectResponse(response);
                    break;
                case (byte)Commands.Command.GetDeviceID:
                    specificResponse = new GetDeviceIDResponse(response);
                    break;
                case (byte)Commands.Command.GetName:
                    specificResponse = new GetDeviceNameResponse(response);
                    break;
                case (byte)Commands.Command.GetNameEx:
                    specificResponse = new GetDeviceNameExResponse(response);
                    break;
                case (byte)Commands.Command.GetBootloaderVersion:
                    specificResponse = new GetBootloaderVersionResponse(response);
                    break;
                case (byte)Commands.Command.GetHWRevision:
                    specificResponse = new GetHWRevisionResponse(response);
                    break;
                case (byte)Commands.Command.Reset:
                    specificResponse = new ResetResponse(response);
                    break;
                case (byte)Commands.Command.GetInitDateTime:
                    specificResponse = new GetInitDateTimeResponse(response);
                    break;
                case (byte)Commands.Command.GetMinFWVersion:
                    specificResponse = new GetMinFwVersionResponse(response);
                    break;
                case (byte)Commands.Command.SendChunk:
                    specificResponse = new SendChuckResponse(response);
                    break;
                case (byte)Commands.Command.GetFWInfo:
                    specificResponse = new GetFwInfoResponse(response);
                    break;
                case (byte)Commands.Command.GetVersionHistory:
                    specificResponse = new GetVersionHistoryResponse(response);
                    break;
                case (byte)Commands.Command.GetICID:
                    specificResponse = new GetICIDResponse(response);
                    break;
                case (byte)Commands.Command.GetSerialNumber:
                    specificResponse = new GetSerialNumberResponse(response);
                    break;
                case (byte)Commands.Command.IsUserFirmwareValid:
                    specificResponse = new GetIsUserFwValidResponse(response);
                    break;
                case (byte)Commands.Command.StartUserFw:
                    specificResponse = new StartUserFwResponse(response);
                    break;
                case (byte)Commands.Command.SetCommParams:
                    specificResponse = new SetCommParamsResponse(response);
                    break;
                case (byte)Commands.Command.GetAssemblyRev:
                    specificResponse = new GetAssemblyRevResponse(response);
                    break;
                case (byte)Commands.Command.GetOSCInfo:
                    specificResponse = new GetOscInfoResponse(response);
                    break;
                case (byte)Commands.Command.StartUpload:
                    specificResponse = new StartUploadResponse(response);
                    break;
                case (byte)Commands.Command.GetFeatures:
                    specificResponse = new GetFeaturesResponse(response);
                    break;
                case (byte)Commands.Command.EraseUserFirmware:
                    specificResponse = new EraseUserFirmwareResponse(response);
                    break;
                case (byte)Commands.Command.IsDeviceInitialized:
                    specificResponse = new IsDeviceInitializedResponse(response);
                    break;
                case (byte)Commands.Command.EnableFeature:
                    specificResponse = new EnableFeatureResponse(response);
                    break;
                default:
                    // Codes without a case here reach the override point; by default the parsed
                    // DeviceResponse comes back unchanged.
                    specificResponse = GetExtendedDevice(response);
                    break;
            }

            // Every case above assigns a new object or throws, so this is null only if an override
            // of GetExtendedDevice returns null.
            return specificResponse;
        }

        /// <summary>
        /// Called for any device specific responses.
        /// </summary>
        /// <param name="response"></param>
        protected virtual DeviceResponse GetExtendedDevice(DeviceResponse response)
        {
            // For codes the factory does not know, the generic response is handed back so callers
            // can still read Command, Data and the ACK/NACK flags.
            return response;
        }

        /// <summary>
        /// Parses a packet's header to get the command.
        /// </summary>
        /// <param name="packet">Packet to parse for command.</param>
        /// <returns>Command from packet.</returns>
        byte ParseCommand(byte[] packet)
        {
            // Uses the same masking as the DeviceResponse constructor: the top two bits of the
            // first byte hold the ACK/NACK marker and the low six bits hold the command, e.g. 0x86
            // & 0x3F gives 0x06. Expects at least one byte; an empty or null array throws.
            return (byte)(packet[0] & 0x3F);
        }
    }

}
