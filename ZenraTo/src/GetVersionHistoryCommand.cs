/*
 * Builds a GetVersionHistory payload: the start index, then the count, each as two big-endian
 * bytes. A negative start such as -1 is sent in two's complement as 0xFF, 0xFF.
 */
namespace ZenraTo
{
    public class GetVersionHistoryCommand : DeviceCommand
    {
        /// <summary>
        /// Index of starting (most recent) version. Index <= 0.
        /// </summary>
        public GetVersionHistoryCommand(short startIndex, ushort count)
            : base(Command.GetVersionHistory)
        {
            byte[] data = new byte[4];
            data[0] = (byte)((ushort)startIndex >> 8);
            data[1] = (byte)startIndex;
            data[2] = (byte)(count >> 8);
            data[3] = (byte)count;

            Data = data;
        }
    }
}
