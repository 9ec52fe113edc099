namespace ZenraTo
{
    /// <summary>
    /// Contains the control byte values used to frame packets sent to and received from the bootloader.
    /// </summary>
    internal static class PacketControlByte
    {
        /// <summary>
        /// These three values must match the bootloader byte for byte, since both sides use them to
        /// find where each packet starts and ends.
        /// </summary>
        public const byte STX = 0x55;
        public const byte ETX = 0x04;
        public const byte DLE = 0x05;
    }
}
