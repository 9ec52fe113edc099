/*
 * Presents a window, given by Offset and Length, over a seekable base stream that other windows
 * may share. Position is measured from the window start and moves the base stream itself. Read
 * trims any bytes that pass the window end by seeking the base stream back. LoadIntoMemory copies
 * a window into its own MemoryStream. Dispose closes the base only when it is a MemoryStream, so a
 * file shared by several windows stays open.
 */
using System;
using System.IO;
using Cyreza.EllaNor.NativeTypeExtensions;

namespace ZenraTo.Firmware
{
    public class FirmwareStream : IDisposable
    {
        public const EncryptionMode DefaultEncryptionMode = EncryptionMode.Default;

        private bool _disposed = false;

        public Stream BaseStream { get; private set; }
        public long Offset { get; private set; }
        public long Length { get; private set; }
        /// <summary>
        /// Relative to Offset. Setting it moves the shared base stream, so every window over that
        /// stream sees the new position.
        /// </summary>
        public long Position
        {
            get => BaseStream.Position - Offset;
            set => BaseStream.Position = Offset + value;
        }
        public EncryptionMode EncryptionMode { get; private set; }

        public FirmwareStream(Stream stream)
            : this(stream, -1, -1, DefaultEncryptionMode)
        {
        }

        public FirmwareStream(Stream stream, long firmwareOffset)
            : this(stream, firmwareOffset, -1, DefaultEncryptionMode)
        {
        }

        public FirmwareStream(Stream stream, long firmwareOffset, long firmwareLength)
            : this(stream, firmwareOffset, firmwareLength, DefaultEncryptionMode)
        {
        }

        /// <summary>
        /// An offset of -1 uses the base stream's current position, and a length of -1 extends the
        /// window to the stream's end. For example, a 1000-byte stream at position 200 gives Offset
        /// 200 and Length 800. Empty, unreadable or unseekable streams are rejected.
        /// </summary>
        public FirmwareStream(Stream stream, long firmwareOffset, long firmwareLength, EncryptionMode encryptionMode)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }
            else if (stream.Length <= 0 ||
                     !stream.CanRead ||
                     !stream.CanSeek)
            {
                throw new ArgumentException("Stream is invalid.", nameof(stream));
            }
            else if (!Enum.IsDefined(typeof(EncryptionMode), encryptionMode))
            {
                throw new ArgumentException("Encryption mode is invalid.", nameof(encryptionMode));
            }

            BaseStream = stream;
            Offset = firmwareOffset < 0 ? stream.Position : firmwareOffset;
            Length = firmwareLength < 0 ? stream.Length - Offset : firmwareLength;
            EncryptionMode = encryptionMode;
        }

        /// <summary>
        /// Rewinds the shared base stream to the window start before copying. The new instance
        /// holds a MemoryStream base, which its own Dispose will close.
        /// </summary>
        public FirmwareStream LoadIntoMemory()
        {
            byte[] bytes = new byte[Length];
            Position = 0;
            // The cast limits this to windows under 2 GB; the copy is wrapped as read-only with
            // offset 0 and keeps the encryption mode.
            Read(bytes, 0, (int)Length);

            return new FirmwareStream(new MemoryStream(bytes, false), -1, -1, EncryptionMode);
        }

        /// <summary>
        /// Reads from the current base position and then trims any overshoot. With Length 100 at
        /// Position 90, a read of 20 gets 20 bytes, finds 10 past the end, seeks back 10 and
        /// returns 10. At or past the end it returns 0 without touching the base stream.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (Position >= Length)
            {
                return 0;
            }

            int totalRead = BaseStream.Read(buffer, offset, count);

            // If we've read past the end, back up
            int bytesPastEnd = (int)(BaseStream.Position - (Offset + Length));
            if (bytesPastEnd > 0)
            {
                BaseStream.Seek(-bytesPastEnd, SeekOrigin.Current);
                totalRead -= bytesPastEnd;
            }

            return totalRead;
        }

        /// <summary>
        /// Returns only the bytes actually read, so the result can be shorter than count, or empty
        /// at the window end.
        /// </summary>
        public byte[] ReadBytes(int count)
        {
            byte[] buffer = new byte[count];
            int amountRead = Read(buffer, 0, count);
            if (amountRead == 0)
            {
                return new byte[0];
            }
            else if (amountRead == count)
            {
                return buffer;
            }
            else
            {
                byte[] shortenedBuffer = new byte[amountRead];
                buffer.CopySubset(shortenedBuffer, 0, 0, amountRead);
                return shortenedBuffer;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Other base streams are left open, so disposing a firmware window does not close the file
        /// it shares.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (BaseStream != null && BaseStream is MemoryStream)
                    {
                        BaseStream.Dispose();
                    }
                }

                _disposed = true;
            }
        }
    }
}
