using System;
using System.IO;

namespace ZenraTo
{
    /// <summary>Receives and represents relevant state about the device's oscillator (FRC).</summary>
    public class OscInfo
    {
        /// <summary>Gets the value of FIN, in Hz.</summary>
        public uint FIN { get; private set; }

        /// <summary>Gets the value of FCY, in Hz.</summary>
        public uint FCY { get; private set; }

        /// <summary>Gets the raw value of BRG.</summary>
        public ushort BRG { get; private set; }

        /// <summary>Gets the raw value of FOSC.</summary>
        public ushort FOSC { get; private set; }

        /// <summary>Gets the value of OSCCON.</summary>
        public ushort OSCCON { get; private set; }

        /// <summary>Gets the value of CLKDIV.</summary>
        public ushort CLKDIV { get; private set; }

        /// <summary>Gets the value of PLLFBD.</summary>
        public ushort PLLFBD { get; private set; }

        /// <summary>Gets the raw value of OSCTUN.</summary>
        public ushort OSCTUN { get; private set; }

        /// <summary>Gets the actual baud rate, which might not match the nominal baud rate.</summary>
        public int BaudRate { get { return (int)Math.Round(this.FCY / 4.0 / (this.BRG + 1), 0, MidpointRounding.AwayFromZero); } }

        /// <summary>Gets a corrected twos-complement value of OSCTUN.</summary>
        public int TUN
        {
            get
            {
                // OSCTUN is a 6-bit signed field; bit 5 set means negative, so the upper bits are
                // filled with ones, e.g. 0x3F gives -1 and 0x20 gives -32.
                if ((OSCTUN & 0x20) != 0)
                {
                    return OSCTUN | ~0x3F;
                }
                else
                {
                    return OSCTUN;
                }
            }
        }

        /// <summary>Parses response data to obtain the oscillator details.</summary>
        public OscInfo(byte[] data)
        {
            // Fields are read in order as little-endian values, 20 bytes in total; shorter data
            // throws EndOfStreamException.
            using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
            {
                this.FIN = reader.ReadUInt32();
                this.FCY = reader.ReadUInt32();
                this.BRG = reader.ReadUInt16();
                this.FOSC = reader.ReadUInt16();
                this.OSCCON = reader.ReadUInt16();
                this.CLKDIV = reader.ReadUInt16();
                this.PLLFBD = reader.ReadUInt16();
                this.OSCTUN = reader.ReadUInt16();
            }
        }
    }
}
