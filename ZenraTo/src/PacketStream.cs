/*
 * Frames byte payloads for a byte stream and recovers them again. Sending appends a big-endian
 * CCITT CRC and escapes framing bytes with DLE. It then adds a two-byte STX start marker and an
 * ETX terminator. Receiving skips up to 16 junk bytes while hunting for the STX pair, then
 * unescapes bytes until an unescaped ETX. Finally it checks and strips the CRC. An end of stream
 * and excessive junk are both reported as TimeoutException.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Cyreza.EllaNor;
using CRC = Cyreza.EllaNor.CRC;
using System.Linq;
using NLog;

namespace ZenraTo
{
    public class PacketStream
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private const int MinTxTimeout = 100;
        private const int TxWaitTime = 10;
        /// <summary>
        /// The start of a packet is marked by STX twice in a row. Any of these three values inside
        /// the payload or CRC is sent behind a DLE.
        /// </summary>
        private const byte ETX = 0x04;
        private const byte DLE = 0x05;
        private const byte STX = 0x55;
        private Stream _stream;

        /// <summary>
        /// Gets the stream.
        /// </summary>
        public Stream Stream { get { return _stream; } }

        /// <summary>
        /// Gets a value indicating whether this instance is open.
        /// </summary>
        public bool IsOpen { get { return (Stream.CanRead && Stream.CanWrite); } }


        public PacketStream(Stream stream)
        {
            _stream = stream;
        }

        /// <summary>
        /// Sends the data in a packet over the serial port with start, and stop bits.
        /// </summary>
        /// <param name="data">The data to send</param>
        /// <returns> The number of bytes sent to the stream, including the packet framing (start, stop bytes)</returns>
        public int SendPacket(byte[] data)
        {
            
            if (data == null) { throw new ArgumentNullException("data"); }
            if (Stream == null || !Stream.CanWrite) { throw new InvalidOperationException("Stream is closed."); }

            var txBuffer = new List<byte>(data);
            // The CRC covers only the raw payload. Its high byte goes first, then its low byte.
            var crc = CRC.CCITT.GetCRC(data);
            txBuffer.Add((byte)(crc >> 8));
            txBuffer.Add((byte)(crc));
            // Stuffing runs after the CRC is appended, so CRC bytes equal to ETX, DLE or STX are
            // escaped too. For data {0x01, 0x05}, the frame is 55 55 01 05 05, then the CRC bytes,
            // then 04.
            txBuffer = new List<byte>(StuffData(txBuffer.ToArray()));
            // The start marker is inserted after stuffing so its two STX bytes stay unescaped.
            txBuffer.InsertRange(0, new byte[] { STX, STX });
            txBuffer.Add(ETX);

            Write(txBuffer.ToArray(), 0, txBuffer.Count);

            // The count includes the start, end and escape bytes, so it exceeds data.Length + 2
            // whenever stuffing occurred.
            return txBuffer.Count;
        }

        /// <summary>
        /// Puts a DLE before each ETX, DLE or STX byte and copies every other byte as is. A null
        /// input returns null.
        /// </summary>
        private static byte[] StuffData(byte[] data)
        {
            if (data == null)
            { return null; }

            var stuffed = new List<byte>();

            foreach (var b in data)
            {
                //Bytes to be escaped with a DLE [Escape], before being loaded into the Receive Data Buffer.  DLE is only retained if it preceded another escaped byte.
                if ((b == ETX) || (b == DLE) || (b == STX))         
                {
                    stuffed.Add(DLE);
                }

                stuffed.Add(b);
            }

            return stuffed.ToArray();
        }

        /// <summary>
        /// Writes.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="count">The count.</param>
        private void Write(byte[] buffer, int offset, int count)
        {
            if (buffer == null) { throw new ArgumentNullException("buffer"); }
            if (Stream == null || !Stream.CanWrite) { throw new InvalidOperationException("Stream is closed."); }

            try
            {
                Stream.Write(buffer, offset, count);
            }
            catch (IOException e)
            {
                // The IOException is only logged here. CommandTransceiver.SendCommand wraps it as
                // StreamException.
                _logger.Debug("Write IOException", e);
                throw;
            }
        }

        /// <summary>
        /// Gets the packet.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="System.InvalidOperationException">Stream is null or closed.</exception>
        /// <exception cref="System.TimeoutException">Read Timeout</exception>
        public byte[] GetPacket()
        {
            if (Stream == null || !Stream.CanRead) { throw new InvalidOperationException("Stream is closed."); }

            var doneReading = false;
            var gettingPacket = false;
            var lastByte = (byte)0;
            // The first STX of the start pair is counted as junk too, so 16 includes it. The 17th
            // non-start byte aborts the read.
            var maxJunkCharacters = 16;
            var junkCharacters = 0;

            var clean = new List<byte>();
            var dirty = new List<byte>();

            while (!doneReading)
            {
                // ReadByte returns -1 at end of stream, which is reported as a timeout like a real
                // read timeout.
                var tempByte = Stream.ReadByte();

                if (tempByte < 0)
                {
                    throw new TimeoutException("Read 0 Bytes");
                }

                byte b = (byte)tempByte;

                if (!gettingPacket)
                {
                    if ((lastByte == STX) && (b == STX))
                    {
                        // Greater than 1 means something other than the first STX was skipped. For
                        // input AA 55 55 the count is 2, so the skipped bytes are logged.
                        if (junkCharacters > 1)
                        {
                            _logger.Trace("Junk received before STX: {0} bytes [{1}]", junkCharacters, String.Join(",", dirty.Select(x => x.ToString("X2")).ToArray()));
                        }
                        gettingPacket = true;
                    }
                    else
                    {
                        dirty.Add(b);

                        junkCharacters++;
                        if (junkCharacters > maxJunkCharacters)
                        {
                            _logger.Trace("Junk received before STX: {0} bytes [{1}]", junkCharacters, String.Join(",", dirty.Select(x => x.ToString("X2")).ToArray()));
                            throw new TimeoutException(String.Format("More than {0} junk bytes read", maxJunkCharacters));
                        }
                        
                    }
                    lastByte = b;
                }
                else
                {
                    // The byte after a DLE is always data, even ETX. Resetting lastByte to 0 stops
                    // an escaped DLE from escaping the next byte, so 05 05 41 yields 05 41.
                    if (lastByte == DLE) //Stuffed character
                    {
                        clean.Add(b);
                        lastByte = 0;
                    }
                    else
                    {
                        // Only an unescaped ETX ends the packet, and bytes after it stay unread in
                        // the stream. An unescaped STX inside the packet is kept as ordinary data.
                        if (b == ETX)
                        {
                            doneReading = true;
                        }
                        else if (b == DLE)
                        {
                            lastByte = b;
                        }
                        else
                        {
                            clean.Add(b);
                        }

                        // Recording the byte lets a DLE escape the next byte read.
                        lastByte = b;
                    }
                }
            }

            // A packet shorter than two bytes cannot hold its CRC and is refused like a mismatch.
            if (!CheckAndRemoveCrc(clean))
            {
                // After the check, clean holds the payload only, without its CRC bytes.
                throw new OperationErrorException("CRC mismatch");
            }

            return clean.ToArray();
        }

        /// <summary>
        /// Reads the last two bytes as a big-endian CRC and removes them from the list, even on a
        /// mismatch. It then compares the CRC of the remaining bytes. Trailing bytes 0x12 0x34 give
        /// 0x1234.
        /// </summary>
        private bool CheckAndRemoveCrc(List<byte> packet)
        {
            if (packet.Count < 2)
            {
                return false;
            }

            var receivedCrc = (UInt16)((packet[packet.Count - 2] << 8) | (packet[packet.Count - 1] & 0xFF));
            packet.RemoveRange(packet.Count - 2, 2);

            if (CRC.CCITT.GetCRC(packet.ToArray()) == receivedCrc)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Concatenates uppercase two-digit hex with no separators. For example {0x01, 0xAB} gives
        /// "01AB", and null or empty gives "".
        /// </summary>
        public static string PacketToString(byte[] packet)
        {
            string s = "";
            if (packet != null)
            {
                foreach (byte b in packet)
                {
                    s += string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:X2}", b);
                }
            }
            return s;
        }

        public void Flush()
        {
            if (_stream != null) { _stream.Flush(); }
        }
    }
}
