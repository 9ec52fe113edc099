using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.IO.Ports;
using Cyreza.EllaNor;
using NLog;
using System.Threading;

namespace ZenraTo
{
    // external bootloader commands
    public enum Command : byte
    {
        /// <summary>
        /// Command codes must fit in the low six bits, since the top two bits of the first packet
        /// byte carry ACK/NACK.
        /// </summary>
        Unknown = 0x00,
        ResendLast = 0x01,

        Reset = 0x02,
        
        #region Device Info Commands
        Connect = 0x03,
        GetVersion = 0x06,
        GetDeviceID = 0x07,
        GetHWRevision = 0x08,
        GetInitDateTime = 0x09,
        GetSerialNumber = 0x0A,
        GetDeviceName = 0x0B,
        GetICID = 0x0C,
        GetDeviceNameEx = 0x0D,
        IsDeviceInitialized = 0x0E,
        IsUserFWValid = 0x0F,
        #endregion

        #region Device Control Commands
        InitDevice = 0x10,
        InvalidateInit = 0x11,
        Unlock = 0x15,
        GetOscInfo = 0x1B,
        
        EnableFeature = 0x20,
        EraseUserFirmware = 0x21,
        #endregion

        #region Features Commands
        GetFeatures = 0x2A,
        GetVersionHistory = 0x2D,
        GetMinFwVer = 0x2E,
        GetFwInfo = 0x2F,
        #endregion

        #region Firmware Update Commands
        StartUpload = 0x30,
        SendChunk = 0x31
        #endregion
    }

    // operation modes for bootloader
    public enum DeviceOperation
    {
        None,
        Connect,                // 'connect' command
        Disconnect,             // 'reset' command
        UpdateDeviceInfo,       // multiple device info commands
        InitializeDevice,       // 'init device' command
        InvalidateInit,         // 'invalidate init' command
        Unlock,                 // 'unlock' command
        /// <summary>
        /// Lock sends reset, and the unlock only takes effect again after reconnecting.
        /// </summary>
        Lock,                   // 'reset' command (unlock 1 occurs after reconnect)
        EnableFeature,          // 'enable features' command
        GetFeatures,            // get features command
        GetVersionHistory,      // 'get version history' command
        UploadFirmware,         // multiple firmware commands
        EraseFirmware,          // 'erase user FW' command
    }

    public enum EncryptionMode : byte
    {
        Default = 0x01
    }

    public enum CommRtsControl
    {
        None,
        SetOnOpen,
        FlowControl,
        Disable,
        FlowControlRtsCts,
        RTS,
        DTR,
        RTS_InverseDTR,
        Toggle
    }

    internal static class CommControlByte
    {
        /// <summary>
        /// Framing bytes for the receive state machine. A data byte equal to one of these is
        /// escaped with DLE.
        /// </summary>
        public const byte STX = 0x55;
        public const byte ETX = 0x04;
        public const byte DLE = 0x05;
    }

    // receive state machine states
    internal enum CommState
    {
        Idle,
        StartOfPacket,
        DataLinkEscape,
        Data
    }

    // possible errors from the interface after opening it
    public enum CommErrorType
    {
        PacketTooLong,
        Crc,
        ComPort,        // error reported from this.PortError event
    }
   
    // masks for the first packet byte to extract information about the result
    // of the command
    internal enum AckNack: byte
    {
        /// <summary>
        /// Only the two top bits are the result. AckValue and NackValue must stay inside Mask.
        /// </summary>
        Mask = 0xC0,
        AckValue = 0x40,
        NackValue = 0x80
    }

    // delay times that must go after certain commands due to
    // execution time of the command
    // in milliseconds
    public static class CommandProcessingTime
    {
        public const int ResendLast = 0;
        public const int Reset = 0;     // hardware resetter generates delay by itself
        public const int Connect = 0;
        public const int GetDeviceInfo = 0;
        public const int InitDevice = 200;
        public const int InvalidateInit = 50;
        public const int Unlock = 0;
        public const int EnableFeature = 0;
        public const int GetFeatures = 0;
        public const int StartUpload = 50;
        public const int SendChunk = 1000;
        public const int EraseUserFirmware = 50;
    }

    public enum ErrorCode : byte
    {
        None,
        /// <summary>
        /// Crc (1) and PacketTooLong (2) are link-level codes that may arrive in a NACK for command
        /// 0.
        /// </summary>
        Crc,
        PacketTooLong,
        UnknownCommand = 0x10,
        CommandFormat  = 0x11,
        DeviceNotInitialized = 0x20,
        DeviceAlreadyInitialized = 0x21,
        ValidFwNotPresent = 0x25,
        Locked = 0x2A,
        Sequence = 0x30,
        Configuration = 0x40,
        Authentication = 0x50,
        Decoding = 0x60,
        Protection = 0x70,
        Programming = 0x80,
        Verification = 0x90,
        DevCheckDevID = 0xA0,
        DevCheckHWRev = 0xA1,
        DevCheckSerialNumber = 0xA2,
        DevCheckBLVer = 0xA3,
        DevCheckFWVer = 0xA4
    }

    public static class DeviceID
    {
        public const ushort IxtaVel_CI = 0x1000;            // Old original IxtaVel, deprecated!

    	// --> ACTUAL IXTAVEL DEVICES!
        public const ushort IxtaVelFamilyMin    = 0x1100;
        public const ushort IxtaVel             = 0x1100;
        public const ushort IxtaVel_S           = 0x1101;
        public const ushort microOBD            = 0x1102;    // "microOBD" - 001112 (non-letter R2) - Android bluetooth device
        public const ushort CYREZA1110             = 0x1110;
        public const ushort CYREZA1111             = 0x1111;    // "microOBD-3GIG" - 001111 (non-letter R2) - Android bluetooth device with 3G CDMA modem and GPS
        public const ushort microOBD_200        = 0x1120;    // non-available part number - Android WiFi device
        public const ushort IxtaVel_SX          = 0x1130;    // IxtaVel SX - WiFi Device
        public const ushort IxtaVel_MX_BT       = 0x1150;    // IxtaVel MX - WiFi+BT with CIs (claimed to be 1150 by CIs!)
        public const ushort IxtaVel_MX_BT1      = 0x1151;    // IxtaVel MX - WiFi+BT
        public const ushort IxtaVel_MX_WiFi     = 0x1152;    // IxtaVel MX - WiFi Device for PCs receiving configuration from IxtaVel MX_BT for BT setup
        public const ushort IxtaVel_LX_BT       = 0x1155;    // IxtaVel LX - BT only device
        public const ushort CYREZA1170             = 0x1170;    // BLE-based device
        public const ushort IxtaVelFamilyMax    = 0x11FF;

        // --> ECU SIMULATION DEVICES!
        public const ushort EcuSimFamilyMin     = 0x1200;
        public const ushort STSP200             = 0x1200;
        public const ushort STSP200_MA_DEP      = 0x1201;   // STSP200 Manual Display - Extra Protoype 1
        public const ushort STSP300             = 0x1300;
        public const ushort STSP300_MA_DEP      = 0x1301;   // STSP300 Manual Display - Extra Protoype 1
        public const ushort STS2000             = 0x1310;   // STS2000 - 2015 product
        public const ushort EcuSimFamilyMax     = 0x13FF;   // Last ECUSIM device so far
    }

    public interface IDeviceResetter
    {
        bool IsHardwareResetter { get; }
        List<int> BaudRates { get; }
        void ResetDevice(Comm comm);
    }
    
}
