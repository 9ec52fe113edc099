using System.IO;

namespace ZenraTo.IO
{
    /// <summary>
    /// A stream over a serial port's stream that stays the same object while the port changes
    /// speed. After changing the port's baud rate the owner sets <see cref="BaseStream"/> to the
    /// port's current stream and <see cref="BaudRate"/> to its new rate; every call goes to the
    /// base stream set last.
    /// </summary>
    public class VariableSpeedStream : Stream
    {
        private volatile Stream _baseStream;

        public VariableSpeedStream(Stream baseStream, int baudRate)
        {
            _baseStream = baseStream;
            BaudRate = baudRate;
        }

        /// <summary>Gets or sets the stream that reads and writes go to.</summary>
        public Stream BaseStream
        {
            get { return _baseStream; }
            set { _baseStream = value; }
        }

        /// <summary>Gets or sets the baud rate the base stream runs at.</summary>
        public int BaudRate { get; set; }

        public override bool CanRead { get { return _baseStream.CanRead; } }

        public override bool CanSeek { get { return false; } }

        public override bool CanWrite { get { return _baseStream.CanWrite; } }

        public override bool CanTimeout { get { return _baseStream.CanTimeout; } }

        public override int ReadTimeout
        {
            get { return _baseStream.ReadTimeout; }
            set { _baseStream.ReadTimeout = value; }
        }

        public override int WriteTimeout
        {
            get { return _baseStream.WriteTimeout; }
            set { _baseStream.WriteTimeout = value; }
        }

        public override long Length { get { throw new System.NotSupportedException(); } }

        public override long Position
        {
            get { throw new System.NotSupportedException(); }
            set { throw new System.NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return _baseStream.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _baseStream.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            _baseStream.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new System.NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new System.NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            // Closing this stream closes the base stream, and with it the connection.
            if (disposing && _baseStream != null)
                _baseStream.Dispose();

            base.Dispose(disposing);
        }
    }
}
