using System;
using System.Linq;

namespace ZenraTo.Commands
{
    /// <summary>
    /// Contains a list of the possible AckNack values sent as the final byte of responses in ZenraTo.<br/> 
    /// To find the AckNack value in a response byte, apply the Mask value to the byte using Bitwise AND, <br/>
    /// then compare the result with the AckValue.  If it matches, then the response was an Ack <br/>
    /// indicating the command was accepted. Otherwise, it was a Nack indicating the command failed <br/>
    /// and an ErrorCode may be found in the remaining six bits.<br/>
    /// Note: this implementation of the values depends on byte being a reference to System.Byte to support the bitwise operations being used.
    /// </summary>
    internal enum AckNack : byte
    {
        /// <summary>
        /// Only the top two bits carry the AckNack. For example, a final byte of 0x41 AND 0xC0
        /// gives 0x40, which is an Ack, while 0x81 AND 0xC0 gives 0x80, which is a Nack.
        /// </summary>
        Mask = 0b11000000,
        AckValue = 0b01000000,
        /// <summary>
        /// A masked result of 0x00 or 0xC0 equals neither value, so only an exact AckValue match
        /// counts as accepted.
        /// </summary>
        NackValue = 0b10000000
    }

    /// <summary>
    /// Specifies what encryption method the bootloader should use. 
    /// Must match the mode the bootloader is configured to expect.
    /// </summary>
    public enum EncryptionMode : byte
    {
        /// <summary>
        /// The raw byte is sent as is, so the number must equal the mode the bootloader expects,
        /// not just the name.
        /// </summary>
        Default = 0x01,
        Polymorphic = 0x02
    }

    /// <summary>
    /// Specifies how the bootloader should respond to a ResetDevice command.
    /// </summary>
    public enum DeviceResetMode : byte
    {
        /// <summary>
        /// These byte values go on the wire with ResetDevice, so renumbering them changes device
        /// behaviour.
        /// </summary>
        Normal = 0x00, //Either start the user's application or go into boot mode if there is no application
        StartUserFw = 0x01, // Skip boot mode signature and start the user's application
        RemainInBootloader = 0x02 // Remain in the boot loader
    }

    /// <summary>
    /// Contains the value that can be found in the lower six bits of a response with an AckNack value of NackValue. <br/>
    /// Note: this implementation of the values depends on byte being a reference to System.Byte to support the bitwise operations being used.
    /// </summary>
    public enum ErrorCode : byte
    {
        /// <summary>
        /// None is zero, so a response whose error bits are all clear reads as no error.
        /// </summary>
        None = 0b00,
        Crc =  0x01,
        PacketTooLong = 0x02,
        UnknownCommand = 0x10,
        CommandFormat = 0x11,
        DeviceNotInitialized = 0x20,
        DeviceAlreadyInitialized = 0x21,

        ValidFwNotPresent = 0x25, //Command Requires a valid User FW
        Locked = 0x2A, //Device Locked. Communication is only allowed to read information from the device. 
        Sequence = 0x30,
        Configuration = 0x40,
        Authentication = 0x50,
        Decoding = 0x60,
        Protection = 0x70,
        Programming = 0x80,
        CfgProgramming = 0x81,
        Verification = 0x90,
        DevCheckDevID = 0xA0,
        DevCheckHWRev = 0xA1,
        DevCheckSerialNumber = 0xA2,
        DevCheckBLVer = 0xA3, //Minimum Bootloader Version
        DevCheckFWVer = 0xA4 //Minimum Firmware Version
    }
    public static class CommandProcessingTime
    {
        /// <summary>
        /// Each value is the processing time allowed for that command, and zero allows none beyond
        /// the normal exchange.
        /// </summary>
        public const Int32 ResendLast = 0;
        public const Int32 Reset = 0;
        public const Int32 Connect = 0;
        public const Int32 StartUserFw = 0;
        public const Int32 GetDeviceInfo = 0;
        public const Int32 EnableFeature = 0;
        public const Int32 GetFeatures = 0;
        public const Int32 StartUpload = 50;
        public const Int32 SendChunk = 1000;
        public const Int32 EraseUserFirmware = 50;
    }
}
