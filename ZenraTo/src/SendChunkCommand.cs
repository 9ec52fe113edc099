/*
 * Builds a SendChunk payload: the chunk number as two big-endian bytes (258 gives 0x01, 0x02),
 * followed by the chunk data.
 */
namespace ZenraTo
{
    public class SendChunkCommand : DeviceCommand
    {
        public SendChunkCommand(int chunkNumber, byte[] data)
            : base(Command.SendChunk)
        {
            Data = new byte[data.Length + 2];
            Data[0] = (byte)(chunkNumber >> 8);
            Data[1] = (byte)chunkNumber;
            data.CopyTo(Data, 2);
        }
    }
}
