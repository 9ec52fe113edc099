using System.IO;
using Xunit;
using ZenraTo;

namespace BridaVan.Tests
{
    public class FramingTests
    {
        // Payload holding each byte the framing escapes (ETX 0x04, DLE 0x05, STX 0x55).
        private static readonly byte[] Payload = { 0x46, 0x02, 0x55, 0x04, 0x05, 0x55, 0x00 };

        [Fact]
        public void SentFrameIsReadBackIntactAfterJunk()
        {
            var wire = new MemoryStream();
            wire.Write(new byte[] { (byte)'a', (byte)'t', (byte)'z', 0x0D }, 0, 4);
            int sent = new PacketStream(wire).SendPacket(Payload);
            wire.Position = 0;

            Assert.Equal(Payload.Length + 2 + 4 + 3, sent);  // payload, CRC, four escapes, framing
            Assert.Equal(Payload, new PacketStream(wire).GetPacket());
        }

        [Fact]
        public void CorruptedFrameIsRefused()
        {
            var wire = new MemoryStream();
            new PacketStream(wire).SendPacket(Payload);
            byte[] frame = wire.ToArray();
            frame[2] ^= 0x01;

            Assert.Throws<OperationErrorException>(() => new PacketStream(new MemoryStream(frame)).GetPacket());
            // A frame too short to hold its CRC is refused the same way.
            Assert.Throws<OperationErrorException>(() => new PacketStream(new MemoryStream(new byte[] { 0x55, 0x55, 0x46, 0x04 })).GetPacket());
        }
    }
}
