// Stand-in for a bootloader device (not the real device). It speaks the bootloader protocol as the
// ZenraTo library defines it (Comm framing, DeviceCommand requests, DeviceResponse answers) and
// answers from its own state, so the library and the updaters can run without hardware.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Cyreza.EllaNor;
using Cyreza.EllaNor.CRC;
using NLog;
using ZenraTo;

namespace DeviceStandIn
{
    /// <summary>
    /// Stand-in for a bootloader device (not the real device). Serves one stream at a time: reads
    /// frames (0x55 0x55, stuffed payload and big-endian CRC-16/CCITT, 0x04), ignores bytes outside
    /// frames (a resetter's text), and answers each request from its own state.
    /// </summary>
    public class BootloaderDevice
    {
        private const byte STX = 0x55;
        private const byte ETX = 0x04;
        private const byte DLE = 0x05;
        private const byte AckFlag = 0x40;
        private const byte NackFlag = 0x80;
        // Version history entries are 4 bytes and an answer holds at most 255 data bytes.
        private const int MaxHistoryPerAnswer = 63;

        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly object _sync = new object();
        // Raw version history entries, oldest first.
        private readonly List<uint> _history = new List<uint>();
        private MemoryStream _upload;
        private int _uploadSize;
        private int _nextChunk;
        private byte[] _lastChunk;
        private byte[] _lastAnswer;
        private Stream _stream;
        private volatile bool _stopped;

        /// <summary>Gets or sets the device ID (IxtaVel SX, a TCP device, unless set).</summary>
        public ushort DeviceId { get; set; } = DeviceID.IxtaVel_SX;

        /// <summary>Gets or sets the device name (at most 32 ASCII characters).</summary>
        public string DeviceName { get; set; } = "DeviceStandIn";

        /// <summary>Gets or sets the serial number (at most 8 ASCII characters).</summary>
        public string SerialNumber { get; set; } = "SI000001";

        public Version16 BootloaderVersion { get; set; } = new Version16(2, 16);

        public Version16 HWRevision { get; set; } = new Version16(1, 0);

        public bool IsInitialized { get; set; } = true;

        public DateTime InitDate { get; set; } = new DateTime(2020, 1, 1);

        /// <summary>Gets or sets the key InvalidateInit must send (blank keys unless InitDevice set one).</summary>
        public byte[] AccessKey { get; set; } = Enumerable.Repeat((byte)0xFF, Int128.ByteCount).ToArray();

        /// <summary>Gets or sets the enabled features (16 flags). No key ever enables one.</summary>
        public bool[] Features { get; set; } = new bool[DeviceInitializer.FeatureCount];

        /// <summary>Gets or sets the largest chunk SendChunk takes, as StartUpload answers it.</summary>
        public int MaxChunkSize { get; set; } = 1024;

        /// <summary>Gets or sets the version recorded in the version history for firmware it took.</summary>
        public Version24 FirmwareVersion { get; set; } = new Version24(1, 0, 0);

        /// <summary>Gets the firmware image of the last complete upload; null when none or erased.</summary>
        public byte[] Firmware { get; private set; }

        public bool IsFirmwareValid { get { return Firmware != null; } }

        /// <summary>
        /// Reads frames from the stream and answers them until the stream ends, fails or Stop is
        /// called. Blocks the calling thread.
        /// </summary>
        public void Serve(Stream stream)
        {
            _stream = stream;
            _stopped = false;
            var frame = new List<byte>();
            var buffer = new byte[4096];
            // 0: outside a frame, 1: one STX seen, 2: in a frame, 3: after DLE in a frame.
            int state = 0;
            bool tooLong = false;
            int maxFrame = Math.Max(MaxChunkSize, 512) + 7;

            try
            {
                int count;
                while (!_stopped && (count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        byte b = buffer[i];
                        if (state == 0)
                        {
                            state = (b == STX) ? 1 : 0;
                        }
                        else if (state == 1)
                        {
                            state = (b == STX) ? 2 : 0;
                            frame.Clear();
                            tooLong = false;
                        }
                        else if ((state == 2) && (b == STX))
                        {
                            // An unescaped STX starts the frame again, as Comm receives it.
                            state = 1;
                        }
                        else if ((state == 2) && (b == DLE))
                        {
                            state = 3;
                        }
                        else if ((state == 2) && (b == ETX))
                        {
                            state = 0;
                            if (tooLong)
                            {
                                Send(Nack(Command.Unknown, ErrorCode.PacketTooLong));
                            }
                            else
                            {
                                HandleFrame(frame);
                            }
                        }
                        else
                        {
                            state = 2;
                            if (frame.Count < maxFrame)
                            {
                                frame.Add(b);
                            }
                            else
                            {
                                tooLong = true;
                            }
                        }
                    }
                }
            }
            catch (IOException ex)
            {
                _logger.Info("Stream closed: {0}", ex.Message);
            }
            catch (ObjectDisposedException)
            {
                _logger.Info("Stream closed.");
            }
            finally
            {
                _stream = null;
            }
        }

        /// <summary>Stops serving: closes the stream being served.</summary>
        public void Stop()
        {
            _stopped = true;
            Stream stream = _stream;
            if (stream != null)
            {
                stream.Dispose();
            }
        }

        private void HandleFrame(List<byte> frame)
        {
            // Too short to hold a CRC: dropped, as Comm drops it.
            if (frame.Count < 2)
            {
                return;
            }

            byte[] packet = frame.Take(frame.Count - 2).ToArray();
            ushort crc = (ushort)((frame[frame.Count - 2] << 8) | frame[frame.Count - 1]);
            if (CCITT.GetCRC(packet) != crc)
            {
                _logger.Info("Rx bad CRC");
                Send(Nack(Command.Unknown, ErrorCode.Crc));
                return;
            }

            if (packet.Length == 0)
            {
                return;
            }

            var command = (Command)(packet[0] & 0x3F);
            byte[] data = packet.Skip(3).ToArray();
            _logger.Info("Rx {0} ({1} data bytes)", command, data.Length);

            if (command == Command.ResendLast)
            {
                if (_lastAnswer != null)
                {
                    Write(_lastAnswer);
                }
                return;
            }

            byte[] answer;
            lock (_sync)
            {
                int length = RequestDataLength(command);
                if (length == -2)
                {
                    answer = Nack(command, ErrorCode.UnknownCommand);
                }
                else if ((packet.Length < 3) || (((packet[1] << 8) | packet[2]) != data.Length)
                    || ((length >= 0) && (data.Length != length)))
                {
                    answer = Nack(command, ErrorCode.CommandFormat);
                }
                else
                {
                    answer = Handle(command, data);
                }
            }
            Send(answer);
        }

        /// <summary>Returns the request data length of a command, -1 if it varies, -2 if unknown.</summary>
        private int RequestDataLength(Command command)
        {
            switch (command)
            {
                case Command.Connect:
                case Command.Reset:
                case Command.GetVersion:
                case Command.GetDeviceID:
                case Command.GetHWRevision:
                case Command.GetInitDateTime:
                case Command.GetSerialNumber:
                case Command.GetDeviceName:
                case Command.IsDeviceInitialized:
                case Command.IsUserFWValid:
                case Command.EraseUserFirmware:
                case Command.GetFeatures:
                    return 0;
                case Command.EnableFeature:
                case Command.InvalidateInit:
                    return Int128.ByteCount;
                case Command.StartUpload:
                case Command.GetVersionHistory:
                    return 4;
                case Command.InitDevice:
                    // The setup record as DeviceInitializer.GetBytes lays it out for this bootloader.
                    int length = 8 + 2 * new LedConfig(null, BootloaderVersion).Size
                        + DeviceInitializer.DeviceNameMaxLength + DeviceInitializer.SerialNumberMaxLength
                        + Int128.ByteCount * (3 + DeviceInitializer.FeatureCount);
                    return (BootloaderVersion >= new Version16(2, 1)) ? length + PortsConfig.Size : length;
                case Command.SendChunk:
                    return -1;
                default:
                    return -2;
            }
        }

        private byte[] Handle(Command command, byte[] data)
        {
            switch (command)
            {
                case Command.Connect:
                    return Ack(command);

                case Command.Reset:
                    // Answers, then runs as a freshly reset bootloader: no upload in progress.
                    _upload = null;
                    _lastChunk = null;
                    Record(true, BootloaderVersion.Major, BootloaderVersion.Minor, 0);
                    return Ack(command);

                case Command.GetVersion:
                    return Ack(command, BootloaderVersion.Major, BootloaderVersion.Minor);

                case Command.GetDeviceID:
                    return Ack(command, (byte)(DeviceId >> 8), (byte)DeviceId);

                case Command.GetDeviceName:
                    return Ack(command, Field(DeviceName, DeviceInitializer.DeviceNameMaxLength));

                case Command.IsDeviceInitialized:
                    return Ack(command, (byte)(IsInitialized ? 1 : 0));

                case Command.IsUserFWValid:
                    return Ack(command, (byte)(IsFirmwareValid ? 1 : 0));

                // Revision, setup date and serial number come from the setup record, which an
                // uninitialised device does not hold.
                case Command.GetHWRevision:
                    return IsInitialized ? Ack(command, HWRevision.Major, HWRevision.Minor) : Nack(command, ErrorCode.DeviceNotInitialized);

                case Command.GetInitDateTime:
                    return IsInitialized ? Ack(command, new DeviceDateTime(InitDate).GetBytes(BootloaderVersion)) : Nack(command, ErrorCode.DeviceNotInitialized);

                case Command.GetSerialNumber:
                    return IsInitialized ? Ack(command, Field(SerialNumber, DeviceInitializer.SerialNumberMaxLength)) : Nack(command, ErrorCode.DeviceNotInitialized);

                case Command.EraseUserFirmware:
                    Firmware = null;
                    _upload = null;
                    _lastChunk = null;
                    return Ack(command);

                case Command.GetFeatures:
                    return Ack(command, Enumerable.Range(0, DeviceInitializer.FeatureCount)
                        .Select(i => (byte)((Features != null && i < Features.Length && Features[i]) ? 1 : 0)).ToArray());

                case Command.EnableFeature:
                    // Feature keys are a licence check and no key is ever made for it: every key is refused.
                    return Nack(command, ErrorCode.Authentication);

                case Command.GetVersionHistory:
                    return VersionHistory(command, data);

                case Command.InitDevice:
                    return InitDevice(command, data);

                case Command.InvalidateInit:
                    if (!IsInitialized)
                    {
                        return Nack(command, ErrorCode.DeviceNotInitialized);
                    }
                    if (AccessKey == null || !data.SequenceEqual(AccessKey))
                    {
                        return Nack(command, ErrorCode.Authentication);
                    }
                    IsInitialized = false;
                    return Ack(command);

                case Command.StartUpload:
                    return StartUpload(command, data);

                case Command.SendChunk:
                    return SendChunk(command, data);

                default:
                    return Nack(command, ErrorCode.UnknownCommand);
            }
        }

        /// <summary>
        /// Start index 0 is the most recent entry and -n the n-th before it (GetVersionHistoryCommand);
        /// entries go most recent first, each 4 bytes little-endian as DeviceResponse reads them.
        /// </summary>
        private byte[] VersionHistory(Command command, byte[] data)
        {
            short start = (short)((data[0] << 8) | data[1]);
            int count = Math.Min((data[2] << 8) | data[3], MaxHistoryPerAnswer);
            if (start > 0)
            {
                return Nack(command, ErrorCode.CommandFormat);
            }

            var entries = new List<byte>();
            for (int i = _history.Count - 1 + start; (i >= 0) && (count > 0); i--, count--)
            {
                uint raw = _history[i];
                entries.AddRange(new[] { (byte)raw, (byte)(raw >> 8), (byte)(raw >> 16), (byte)(raw >> 24) });
            }
            return Ack(command, entries.ToArray());
        }

        /// <summary>Takes identity and access key from the setup record; the other keys are not kept.</summary>
        private byte[] InitDevice(Command command, byte[] data)
        {
            if (IsInitialized)
            {
                return Nack(command, ErrorCode.DeviceAlreadyInitialized);
            }

            DeviceId = (ushort)((data[0] << 8) | data[1]);
            HWRevision = new Version16(data[2], data[3]);
            InitDate = new DeviceDateTime((data[4] << 24) | (data[5] << 16) | (data[6] << 8) | data[7]).Value;
            int offset = 8 + 2 * new LedConfig(null, BootloaderVersion).Size;
            DeviceName = Text(data, offset, DeviceInitializer.DeviceNameMaxLength);
            offset += DeviceInitializer.DeviceNameMaxLength;
            SerialNumber = Text(data, offset, DeviceInitializer.SerialNumberMaxLength);
            offset += DeviceInitializer.SerialNumberMaxLength;
            AccessKey = data.Skip(offset).Take(Int128.ByteCount).ToArray();
            IsInitialized = true;
            return Ack(command);
        }

        private byte[] StartUpload(Command command, byte[] data)
        {
            // Images are decoded with the keys of the setup record, which an uninitialised device lacks.
            if (!IsInitialized)
            {
                return Nack(command, ErrorCode.DeviceNotInitialized);
            }
            if (data[3] != (byte)EncryptionMode.Default)
            {
                return Nack(command, ErrorCode.Decoding);
            }

            int size = (data[0] << 16) | (data[1] << 8) | data[2];
            if (size == 0)
            {
                return Nack(command, ErrorCode.CommandFormat);
            }

            // Programming starts by erasing the firmware held.
            Firmware = null;
            _upload = new MemoryStream();
            _uploadSize = size;
            _nextChunk = 0;
            _lastChunk = null;
            return Ack(command, (byte)(MaxChunkSize >> 8), (byte)MaxChunkSize);
        }

        /// <summary>Chunks are numbered from 0; each answer gives the number of the chunk taken.</summary>
        private byte[] SendChunk(Command command, byte[] data)
        {
            if ((data.Length < 3) || (data.Length - 2 > MaxChunkSize))
            {
                return Nack(command, ErrorCode.CommandFormat);
            }

            int number = (data[0] << 8) | data[1];
            byte[] chunk = data.Skip(2).ToArray();
            // The chunk just taken, sent again because its answer was lost: answered, not written twice.
            if ((_lastChunk != null) && (number == (ushort)(_nextChunk - 1)) && chunk.SequenceEqual(_lastChunk))
            {
                return Ack(command, data[0], data[1]);
            }
            if ((_upload == null) || (number != (ushort)_nextChunk))
            {
                return Nack(command, ErrorCode.Sequence);
            }
            if (_upload.Length + chunk.Length > _uploadSize)
            {
                return Nack(command, ErrorCode.CommandFormat);
            }

            _upload.Write(chunk, 0, chunk.Length);
            _nextChunk++;
            _lastChunk = chunk;
            // The firmware is valid once the whole announced size has arrived.
            if (_upload.Length == _uploadSize)
            {
                Firmware = _upload.ToArray();
                _upload = null;
                Record(false, FirmwareVersion.Major, FirmwareVersion.Minor, FirmwareVersion.Build);
            }
            return Ack(command, data[0], data[1]);
        }

        /// <summary>Adds a version history entry in the layout VersionHistoryEntry parses.</summary>
        private void Record(bool bootloader, int major, int minor, int rev)
        {
            uint raw = (bootloader ? 0x00800000u : 0u) | (IsInitialized ? 0u : 0x00400000u)
                | ((uint)(major & 0x0F) << 16) | ((uint)(minor & 0x1F) << 11) | ((uint)(rev & 0x1F) << 6);
            _history.Add(raw);
        }

        private static byte[] Ack(Command command, params byte[] data)
        {
            var packet = new byte[data.Length + 2];
            packet[0] = (byte)(AckFlag | (byte)command);
            packet[1] = (byte)data.Length;
            data.CopyTo(packet, 2);
            return packet;
        }

        private static byte[] Nack(Command command, ErrorCode error)
        {
            return new byte[] { (byte)(NackFlag | (byte)command), 1, (byte)error };
        }

        private static byte[] Field(string text, int size)
        {
            var field = new byte[size];
            byte[] bytes = Encoding.ASCII.GetBytes(text ?? "");
            Array.Copy(bytes, field, Math.Min(bytes.Length, size));
            return field;
        }

        private static string Text(byte[] data, int offset, int size)
        {
            return Encoding.ASCII.GetString(data, offset, size).TrimEnd('\0', '\xFF');
        }

        /// <summary>Frames the answer as Comm.SendPacket frames a packet and writes it.</summary>
        private void Send(byte[] packet)
        {
            _logger.Info("Tx {0}", new DeviceResponse(packet));

            ushort crc = CCITT.GetCRC(packet);
            var frame = new List<byte> { STX, STX };
            foreach (byte b in packet.Concat(new[] { (byte)(crc >> 8), (byte)crc }))
            {
                if ((b == ETX) || (b == DLE) || (b == STX))
                {
                    frame.Add(DLE);
                }
                frame.Add(b);
            }
            frame.Add(ETX);

            _lastAnswer = frame.ToArray();
            Write(_lastAnswer);
        }

        private void Write(byte[] frame)
        {
            Stream stream = _stream;
            if (stream != null)
            {
                stream.Write(frame, 0, frame.Length);
                stream.Flush();
            }
        }
    }
}
