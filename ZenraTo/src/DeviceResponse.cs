/*
 * Parses one received bootloader packet and decides whether it is well formed. The packet is laid
 * out as a first byte whose top two bits mark ACK (0x40) or NACK (0x80) and whose low six bits
 * give the command, then a length byte, then that many data bytes. The constructor checks the
 * length byte against the packet size; for an ACK it also checks against the per-command sizes
 * from GetAckDataLength or the special rules for variable-length replies, and a NACK must carry
 * exactly one error-code byte. The typed getters each decode the data for one command and throw
 * InvalidOperationException unless the response is a valid ACK to that command, or a NACK in the
 * case of GetErrorCode. A rejected packet is still an object, but it reports IsValid, IsAck and
 * IsNack all false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using Cyreza.EllaNor;
using Cyreza.EllaNor.NativeTypeExtensions;
using System.Diagnostics.CodeAnalysis;

namespace ZenraTo
{
    public class DeviceResponse
    {
        /// <summary>
        /// Low six bits of the first byte. It stays Unknown (0) when the packet is null or shorter
        /// than two bytes.
        /// </summary>
        protected Command _command;
        protected bool _isAck;
        protected bool _isValid;

        /// <summary>
        /// Holds the data bytes after the length byte. It is null whenever the length byte is 0,
        /// which is why getters for commands that allow an empty ACK test for null before indexing.
        /// </summary>
        protected byte[] _data;

        public Command Command {
            get { return _command; }
        }

        public byte[] Data {
            get { return _data; }
        }

        /// <summary>
        /// Both flags are gated on _isValid, so a rejected packet is neither an ACK nor a NACK even
        /// though _isAck may already have been set.
        /// </summary>
        public bool IsAck { get { return _isValid && _isAck; } }
        public bool IsNack { get { return _isValid && !_isAck; } }
        public bool IsValid {
            get { return _isValid; }
        }

        /// <summary>
        /// Every rejection is an early return that leaves _isValid false. Malformed input never
        /// throws here: a NACK reaching the error-code check has already been forced to exactly one
        /// data byte.
        /// </summary>
        public DeviceResponse(byte[] packet)
        {
            if (packet == null) {
                return;
            }

            // response must be at least a command + CRC (2 bytes)
            if (packet.Length < 2) {
                return;
            }

            // get response parameters from first byte of packet
            var lenByte = packet[1];
            // Example: first byte 0x47 gives mask bits 0x40 (ACK) and command 0x07 (GetDeviceID).
            // First byte 0x90 gives a NACK for command 0x10 (InitDevice).
            var ackNack = (AckNack) (packet[0] & (byte) AckNack.Mask);
            _command = (Command)(packet[0] & ~(byte) AckNack.Mask);

            // check for resend last response
            if (_command == Command.ResendLast) {
                // A ResendLast response returns before the ACK bits are read, so it is always
                // invalid.
                return;
            }

            // check length
            if (lenByte != (packet.Length - 2)) {
                // The length byte counts only the bytes after the first two. For example, 0x47
                // 0x02 0x11 0x02 declares 2 data bytes, has 4 bytes in total and passes.
                return;
            }

            switch (ackNack) {
                case AckNack.AckValue:
                    _isAck = true;
                    break;

                case AckNack.NackValue:
                    _isAck = false;
                    break;

                // Top bits 00 or 11 are neither ACK nor NACK, so the packet is rejected.
                default:
                    return;
            }

            // check response length against expected value
            if (_isAck)
            {
                switch (_command)
                {
                    case Command.SendChunk:
                        // chunk number in packet is optional. check for it being missing.
                        if ((lenByte != 0) && (lenByte != 2)) {
                            return;
                        }

                        break;

                    case Command.GetDeviceNameEx:
                        // Any length from 0 to 64 is accepted. A length of 0 leaves _data null,
                        // and GetDeviceNameEx then returns an empty string.
                        if (lenByte > GetAckDataLength(_command)) {
                            return;
                        }
                        break;

                    case Command.GetInitDateTime:
                        // 4 and 6 bytes are valid
                        if ((lenByte != 4) && (lenByte != 6)) {
                            return;
                        }
                        break;

                    case Command.GetMinFwVer:
                        // 0 and 4 bytes are valid
                        if ((lenByte != 0) && (lenByte != 4)) {
                            return;
                        }
                        break;

                    case Command.GetFwInfo:
                        // "ACK 0" is valid to indicate no initial firmware, otherwise expect
                        // bare minimum of 9 bytes.
                        if ((lenByte != 0) && ((lenByte < 9) || (lenByte > GetAckDataLength(_command)))) {
                            return;
                        }
                        break;
                    case Command.GetVersionHistory:
                        // valid length is a multiple of 4 bytes
                        if ((lenByte % 4) != 0) {
                            return;
                        }
                        break;

                    default:
                        // for all other ACK packets, length should match the value
                        // in the documentation.
                        if (lenByte != GetAckDataLength(_command)) {
                            return;
                        }
                        break;
                }
            }
            else
            {
                // Because every NACK carries exactly one byte, _data is non-null for NACKs, and
                // both GetErrorCode and the check below can read _data[0].
                if (lenByte != 1) // 1 byte data (error code) for all NACK packets
                {
                    return;
                }
            }

            // init data array. rest of validity check depends on type of packet
            if (lenByte > 0) {
                _data = new byte[lenByte];
                packet.CopySubset(_data, 2, 0, lenByte);
            }

            // A NACK with command 0 is a link-level report that is not tied to a command. Only the
            // Crc and PacketTooLong codes are accepted for it; any other code leaves the response
            // invalid.
            if (!_isAck && (_command == 0)) {
                var errCode = (ErrorCode) _data[0];
                if ((errCode != ErrorCode.Crc)
                    && (errCode != ErrorCode.PacketTooLong))
                {
                    return;
                }
            }

            _isValid = true;
        }

        // get device info from response data
        public Version16 GetVersion()
        {
            if (!IsAck || (_command != Command.GetVersion))
                throw new InvalidOperationException("Response in not an ACK to GetVersion command.");

            return new Version16(_data[0], _data[1]);
        }

        public ushort GetDeviceID()
        {
            if (!IsAck || (_command != Command.GetDeviceID))
                throw new InvalidOperationException("Response in not an ACK to GetDeviceID command.");

            // The two data bytes are read big-endian: 0x11 0x02 gives 0x1102.
            return (ushort) ((_data[0] << 8) | _data[1]);
        }

        public Version16 GetHWRevision()
        {
            if (!IsAck || (_command != Command.GetHWRevision))
                throw new InvalidOperationException("Response in not an ACK to GetHWRevision command.");
            if ((_data[0] == 0xff) && (_data[1] == 0xff))
                return new Version16(0,0);  // differentiate "not set" value from an actual 255.255 value
            return new Version16(_data[0], _data[1]);
        }

        public DeviceDateTime GetInitDateTime()
        {
            if (!IsAck || (_command != Command.GetInitDateTime))
                throw new InvalidOperationException("Response in not an ACK to GetInitDateTime command.");

            // The 4-byte form is packed big-endian into one int; the 6-byte form is handed to
            // DeviceDateTime as the raw array.
            if (_data.Length == 4)
                return new DeviceDateTime((_data[0] << 24) | (_data[1] << 16) | (_data[2] << 8) | _data[3]);
            return new DeviceDateTime(_data);
        }

        public string GetDeviceName()
        {
            if (!IsAck || (_command != Command.GetDeviceName))
                throw new InvalidOperationException("Response in not an ACK to GetDeviceName command.");

            // Code page 1252 decodes byte 0xFF to U+00FF, which is the '\xFF' trimmed here.
            // Trailing NUL or 0xFF padding in the 32-byte field is therefore removed.
            string name = Encoding.GetEncoding(1252).GetString(_data);
            return name.TrimEnd('\0', '\xFF');
        }

        public string GetDeviceNameEx()
        {
            if (!IsAck || (_command != Command.GetDeviceNameEx))
                throw new InvalidOperationException("Response in not an ACK to GetDeviceNameEx command.");

            return _data == null ? String.Empty : Encoding.ASCII.GetString(_data);
        }

        public string GetSerialNumber()
        {
            if (!IsAck || (_command != Command.GetSerialNumber))
                throw new InvalidOperationException("Response in not an ACK to GetSerialNumber command.");

            // The fixed 8-byte field is decoded as ASCII, and trailing NUL padding is stripped.
            string name = Encoding.ASCII.GetString(_data);
            return name.TrimEnd('\0');
        }

        public ushort GetICID()
        {
            if (!IsAck || (_command != Command.GetICID))
                throw new InvalidOperationException("Response in not an ACK to GetICID command.");

            return (ushort) ((_data[0] << 8) | _data[1]);
        }

        public bool GetIsDeviceInitialized()
        {
            if (!IsAck || (_command != Command.IsDeviceInitialized))
                throw new InvalidOperationException("Response in not an ACK to IsDeviceInitialized command.");

            // Any nonzero byte counts as true.
            return (_data[0] != 0);
        }

        public bool GetIsUserFwValid()
        {
            if (!IsAck || (_command != Command.IsUserFWValid))
                throw new InvalidOperationException("Response in not an ACK to IsUserFWValid command.");

            return (_data[0] != 0);
        }

        public OscInfo GetOscInfo()
        {
            if (!IsAck || (_command != Command.GetOscInfo))
                throw new InvalidOperationException("Response in not an ACK to GetOscInfo command.");

            return new OscInfo(_data);
        }

        public byte GetEnabledFeature()
        {
            if (!IsAck || (_command != Command.EnableFeature))
                throw new InvalidOperationException("Response in not an ACK to EnableFeature command.");

            return _data[0];
        }


        public bool[] GetFeatures()
        {
            if (!IsAck || (_command != Command.GetFeatures))
                throw new InvalidOperationException("Response in not an ACK to GetFeatures command.");

            // Each of the up to 16 bytes becomes one flag by position, with any nonzero byte read
            // as enabled.
            var values = new bool[_data.Length];
            for (var i = 0; i < _data.Length; i++)
            {
                values[i] = _data[i] != 0;
            }

            return values;
        }

        
        public VersionHistoryEntry[] GetVersionHistory()
        {
            if (!IsAck || (_command != Command.GetVersionHistory))
                throw new InvalidOperationException("Response in not an ACK to GetVersionHistory command.");

            if (_data == null) {
                return new VersionHistoryEntry[] {};
            }

            // The constructor guarantees a multiple of 4 bytes. BinaryReader reads each UInt32
            // little-endian, so bytes 01 02 03 04 give 0x04030201.
            int entries = _data.Length / 4;
            var list = new List<VersionHistoryEntry>(entries);
            using (var reader = new BinaryReader(new MemoryStream(_data))) {
                for (int i = 0; i < entries; i++) {
                    list.Add(new VersionHistoryEntry(reader.ReadUInt32()));
                }
            }
            return list.ToArray();
        }


        public Version24 GetMinFwVer()
        {
            if (!IsAck || (_command != Command.GetMinFwVer))
                throw new InvalidOperationException("Response in not an ACK to GetMinFwVer command.");

            if (_data == null) {
                // An empty ACK means no minimum version and yields a default Version24. In the
                // 4-byte form only the first three bytes are used.
                return new Version24();
            }

            return new Version24(_data[0], _data[1], _data[2]);
        }


        public FwInfo GetFwInfo()
        {
            if (!IsAck || (_command != Command.GetFwInfo))
                throw new InvalidOperationException("Response in not an ACK to GetFwInfo command.");

            // An empty ACK signals that no initial firmware is present. Callers receive null and
            // must handle it.
            if (_data == null) {
                return null;
            }

            var fwInfo = new FwInfo();
            fwInfo.Version = new Version24(_data[0], _data[1], _data[2]);
            // Byte 3 is skipped. Bytes 4 to 6 are the year offset from 2000, the month and the
            // day; a month or day out of calendar range makes the DateTime constructor throw
            // ArgumentOutOfRangeException.
            fwInfo.ReleaseDate = new DateTime(2000 + _data[4], _data[5], _data[6]);
            var offset = 7;
            int length = _data[offset];
            // Each string is prefixed by its own length byte. For example, designator length 3 at
            // offset 7 puts the text at 8..10 and the description length at 11.
            fwInfo.Designator = Encoding.ASCII.GetString(_data, offset + 1, length);
            offset += 1 + length;
            length = _data[offset];
            fwInfo.Description = String.Empty;
            if (length > 0) {
                fwInfo.Description = Encoding.ASCII.GetString(_data, offset + 1, length);
            }
            return fwInfo;
        }


        public ushort GetMaxChunkSize()
        {
            if (!IsAck || (_command != Command.StartUpload))
                throw new InvalidOperationException("Response in not an ACK to StartUpload command.");

            // The maximum chunk size is read big-endian from the two data bytes.
            return (ushort)((_data[0] << 8) | _data[1]);
        }

        public ushort? GetChunkNumber()
        {
            if (!IsAck || (_command != Command.SendChunk))
                throw new InvalidOperationException("Response in not an ACK to SendChunk command.");

            // Null when the ACK carried no chunk number; a length of 0 is allowed for SendChunk.
            return _data == null ? null : (ushort?)((_data[0] << 8) | _data[1]);
        }

        public ErrorCode GetErrorCode()
        {
            if (!IsNack)
                throw new InvalidOperationException("Response in not a NACK.");

            return (ErrorCode) _data[0];
        }

        // return a complete ACK packet length for a command.
        // must include 1 byte for the ACK+command byte and 1 byte for the
        // length byte, then the defined ACK data length.
        public static int GetAckPacketLength(Command command)
        {
            // Adds the command byte and the length byte. For example, GetVersion gives 2 + 2 = 4.
            return GetAckDataLength(command) + 2;
        }

        // returns -1 for commands that don't have a fixed size ACK (e.g. those
        // that return chunks of flash data that must be truncated to actual amount
        // requested based on the current MaxChunkSize before reading the packet).
        [SuppressMessage("Microsoft.Maintainability", "CA1502")]
        public static int GetAckDataLength(Command command)
        {
            // The constructor uses these sizes as exact values in its default branch and as upper
            // bounds for GetDeviceNameEx and GetFwInfo. SendChunk, GetInitDateTime, GetMinFwVer
            // and GetVersionHistory get their own length rules there.
            switch (command)
            {
                // no-data responses
                case Command.Reset:
                case Command.Connect:
                case Command.InitDevice:
                case Command.InvalidateInit:
                case Command.EraseUserFirmware:
                    return 0;

                // one byte data responses
                case Command.IsDeviceInitialized:
                case Command.IsUserFWValid:
                case Command.Unlock:
                case Command.EnableFeature:
                    return 1;

                // two byte data responses
                case Command.GetVersion:
                case Command.GetDeviceID:
                case Command.GetHWRevision:
                case Command.GetICID:
                case Command.StartUpload:
                case Command.SendChunk: // up to 2 bytes in normal mode
                    return 2;

                case Command.GetMinFwVer:   // up to 4 bytes if valid
                    return 4;

                case Command.GetInitDateTime:   // up to 6 bytes if valid
                    return 6;

                case Command.GetSerialNumber:
                    return 8;

                case Command.GetFeatures:
                    return 16;

                case Command.GetOscInfo:
                    return 20;

                case Command.GetDeviceName:
                    return 32;

                case Command.GetDeviceNameEx:
                    return 64;

                case Command.GetFwInfo:     // up to 89 bytes if valid
                    return 89;

                case Command.GetVersionHistory: // at most 255 bytes if valid
                    return 255;

                // Reached for Unknown, ResendLast and any raw six-bit value not named in Command.
                default:
                    return -1;
            }
        }

        public override string ToString()
        {
            string str;
            if (IsValid) {
                // A command-0 CRC NACK prints as "CRC NACK". A command-0 PacketTooLong NACK falls
                // to the else branch and prints as "Unknown NACK: PacketTooLong (02)".
                if (!_isAck && (Command == 0) && ((ErrorCode)_data[0] == ErrorCode.Crc)) {
                    str = "CRC NACK";
                } else {
                    str = Command.ToString();
                    if (_isAck) {
                        str += " ACK";
                    } else {
                        str += " NACK: " + GetErrorCode();
                    }
                    if (_data != null) {
                        str += " (";
                        foreach (byte data in _data) {
                            // Data bytes are written as two uppercase hex digits each, with no
                            // separator, for example "GetDeviceID ACK (1102)".
                            str += String.Format(CultureInfo.InvariantCulture, "{0:X2}", data);
                        }
                        str += ")";
                    }
                }
            } else {
                str = "invalid";
            }
            return str;
        }
    }
}
