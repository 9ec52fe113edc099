/*
 * Holds a command code and an optional payload, and serializes them as a frame: one command byte,
 * a two-byte big-endian payload length, then the payload. Subclasses fill Data in their
 * constructors. ToString renders the frame as hex.
 */
using System.Globalization;

namespace ZenraTo
{
    public class DeviceCommand
    {
        public Command Command { get; set; }
        public byte[] Data { get; set; }

        public DeviceCommand(Command command)
            : this(command, null)
        {
        }

        public DeviceCommand(Command command, byte[] data)
        {
            Command = command;
            Data = data;
        }

        public byte[] ToByteArray()
        {
            if (Data == null)
            {
                // A command with no payload still produces a three-byte frame with a zero length.
                return new byte[3] { (byte)Command, 0, 0 };
            }

            byte[] bytes = new byte[Data.Length + 3];
            bytes[0] = (byte)Command;
            
            // Data length
            bytes[1] = (byte)(Data.Length >> 8);
            // Low byte of the length. For example, a 300-byte payload gives the length bytes 0x01
            // then 0x2C.
            bytes[2] = (byte)Data.Length;
            Data.CopyTo(bytes, 3);

            return bytes;
        }

        public override string ToString()
        {
            string str = "";
            // Each frame byte becomes two uppercase hex digits, and the command name follows in
            // brackets.
            foreach (byte b in ToByteArray())
            {
                str += string.Format(CultureInfo.InvariantCulture, "{0:X2}", b);
            }
            str += " [" + Command + "]";

            return str;
        }
    }
}
