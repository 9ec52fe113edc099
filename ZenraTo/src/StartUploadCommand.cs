/*
 * Builds a four-byte StartUpload payload: the firmware size as three big-endian bytes (70000 gives
 * 0x01, 0x11, 0x70), then the encryption mode byte.
 */
namespace ZenraTo
{
    public class StartUploadCommand : DeviceCommand
    {
        public StartUploadCommand(int firmwareSize, EncryptionMode mode)
            : base(Command.StartUpload)
        {
            byte[] data = new byte[4];
            data[0] = (byte)(firmwareSize >> 16);
            data[1] = (byte)(firmwareSize >> 8);
            data[2] = (byte)firmwareSize;
            data[3] = (byte)mode;

            Data = data;
        }
    }
}
