using System;
using System.Linq;
using ZenraTo.Commands;
using Cyreza.EllaNor.NativeTypeExtensions.GenericArray;
using System.Globalization;

namespace ZenraTo.Responses
{
    /// <summary>
    /// DeviceResponse class
    /// </summary>
    public class DeviceResponse
    {
        /// <summary>
        /// Fields keep their defaults (empty data, not valid) whenever the packet constructor
        /// returns early, so a rejected packet reads as invalid instead of throwing.
        /// </summary>
        protected byte _command;

        protected byte[] _data = new byte[0];

        protected bool _isAck;

        protected bool _isValid;

        /// <summary>
        /// Command that this response is for.
        /// </summary>
        public byte Command
        {
            get { return _command; }
        }

        /// <summary>
        /// Response data.
        /// </summary>
        public byte[] Data
        {
            get { return _data; }
        }

        /// <summary>
        /// Is response, response to success command.
        /// </summary>
        public bool IsAck
        {
            // IsAck and IsNack are both false while the response is invalid, so check IsValid to
            // tell a rejected packet from a NACK.
            get { return _isValid && _isAck; }
        }

        /// <summary>
        /// Is response, response to unsuccessful command.
        /// </summary>
        public bool IsNack
        {
            get { return _isValid && !_isAck; }
        }

        /// <summary>
        /// Is response structure valid.
        /// </summary>
        public bool IsValid
        {
            get { return _isValid; }
        }

        /// <summary>
        /// IS response structure invalid.
        /// </summary>
        public bool IsInvalid
        {
            get { return !_isValid; }
        }

        /// <summary>
        /// Creates new instance of DeviceResponse class.
        /// </summary>
        /// <param name="packet">Packet received from device.</param>
        public DeviceResponse(byte[] packet)
        {
            // Layout: byte 0 holds the ACK/NACK flags in its top two bits and the command in its
            // low six, byte 1 is the data length, and data follows. For example, header 0xC5
            // splits into flags 0xC0 and command 0x05.
            if (packet == null)
                return;

            if (packet.Length < 2)
                return;

            var dataLength = packet[1];
            var ackNack = (AckNack)(packet[0] & 0xC0);

            _command = (byte)(packet[0] & 0x3F);

            // A command value of 0x01 is never accepted here, so the response stays invalid.
            if (_command == 0x01)
                return;

            // The length byte must match the bytes actually received; a length of 3 needs a 5-byte
            // packet.
            if (dataLength != packet.Length - 2)
                return;

            switch (ackNack)
            {
                case AckNack.AckValue:
                    _isAck = true;
                    break;
                case AckNack.NackValue:
                    _isAck = false;
                    break;
                // Any other flag combination leaves the response invalid.
                default:
                    return;
            }

            // A NACK must carry exactly one byte, which is the error code; GetErrorCode and
            // ToString read it without a length check.
            if (!_isAck)
            {
                // last data byte is the only valid data.
                if (dataLength != 1)
                    return;
            }

            if (dataLength > 0)
            {
                _data = new byte[dataLength];
                packet.CopySubsetTo(_data, 2, 0, dataLength);
            }

            // Reading _data[0] cannot fail here because a NACK has already been required to hold
            // one byte.
            if (!_isAck && _command == 0x00) // an invalid command was sent.
            {
                var error = (ErrorCode)_data[0];
                // Invalid command sent is a special error command which is a NACK.
                if(error != ErrorCode.Crc && error != ErrorCode.PacketTooLong)
                    return;
            }

            _isValid = true;
        }

        /// <summary>
        /// Copies information from another response.
        /// </summary>
        /// <param name="response"></param>
        public DeviceResponse(DeviceResponse response)
        {
            // Shares the source's data array instead of copying it, so derived responses read the
            // same bytes; the source must not be null.
            this._command = response._command;
            this._isAck = response._isAck;
            this._isValid = response._isValid;
            this._data = response._data;
        }

        /// <summary>
        /// Gets a device error reponse.
        /// </summary>
        public ErrorCode GetErrorCode()
        {
            // Only a valid NACK is guaranteed its one error byte, so an ACK or an invalid response
            // throws.
            if (!IsNack)
                throw new InvalidOperationException("Response in not a NACK.");

            return (ErrorCode)_data[0];
        }

        /// <summary>
        /// Gets the packet length for a ACK to a given command.
        /// </summary>
        /// <param name="command">The command to calculate packet length for.</param>
        public static int GetAckPacketLength(byte command)
        {
            // Adds the two header bytes; GetName gives 32 + 2 = 34.
            return GetAckDataLength(command) + 2;
        }

        /// <summary>
        /// Gets the data length for a ACK to a given command.
        /// </summary>
        /// <param name="command">The command to calculate data length for.</param>
        public static int GetAckDataLength(byte command)
        {
            // Expected ACK data sizes per command; commands not listed here, GetAssemblyRev among
            // them, return -1.
            switch (command)
            {
                case (byte)Commands.Command.Reset:
                case (byte)Commands.Command.Connect:
                case (byte)Commands.Command.StartUserFw:
                case (byte)Commands.Command.SetCommParams:
                case (byte)Commands.Command.EraseUserFirmware:
                    return 0;
                case (byte)Commands.Command.EnableFeature:
                case (byte)Commands.Command.IsDeviceInitialized:
                case (byte)Commands.Command.IsUserFirmwareValid:
                    return 1;
                case (byte)Commands.Command.GetBootloaderVersion:
                case (byte)Commands.Command.GetDeviceID:
                case (byte)Commands.Command.GetHWRevision:
                case (byte)Commands.Command.GetICID:
                case (byte)Commands.Command.SendChunk:
                case (byte)Commands.Command.StartUpload:
                    return 2;
                case (byte)Commands.Command.GetMinFWVersion:
                    return 4;
                case (byte)Commands.Command.GetInitDateTime:
                    return 6;
                case (byte)Commands.Command.GetSerialNumber:
                    return 8;
                case (byte)Commands.Command.GetOSCInfo:
                    return 20;
                case (byte)Commands.Command.GetName:
                    return 32;
                case (byte)Commands.Command.GetNameEx:
                    return 64;
                case (byte)Commands.Command.GetFWInfo:
                    return 89;
                case (byte)Commands.Command.GetVersionHistory:
                    return 255; // actual response is limited by max packet length of 258.
                case (byte)Commands.Command.GetFeatures:
                    return 16;
                default:
                    return -1;
            }
        }

        public override string ToString()
        {
            string responseText;
            
            if(_isValid)
            {
                if (!_isAck && Command == 0x00 && _data[0] == 1) // Invalid command NACK (CRC)
                {
                    responseText = "CRC NACK";
                }
                else
                {
                    responseText = Command.ToString();

                    if (_isAck)
                    {
                        responseText += " ACK";
                    }
                    else
                    {
                        // GetErrorCode cannot throw here, because a valid response that is not an
                        // ACK is a NACK.
                        responseText += " NACK: " + GetErrorCode().ToString();
                    }

                    // Data is appended as uppercase hex with no separators, so bytes 0x0A 0xFF
                    // show as (0AFF).
                    if (_data.Length > 0)
                    {
                        responseText += " (";
                        foreach (byte b in _data)
                            responseText += String.Format(CultureInfo.InvariantCulture, "{0:X2}", b);
                        responseText += ")";
                    }
                }
            }
            else
            {
                responseText = "invalid";
            }

            return responseText;
        }
    }
}
