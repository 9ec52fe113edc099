using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Threading;
using Cyreza.EllaNor.CRC;
using NLog;

namespace ZenraTo
{
    /// <summary>Provides packet and serial communication functions.</summary>
    public class Comm : IDisposable
    {
        /// <summary>
        /// Upper bound on unstuffed payload plus CRC; bytes beyond it are dropped and the packet is
        /// flagged too long.
        /// </summary>
        private const int _maxPacketLength = 256;
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private SerialPort _comPort = null;
        private Stream _comPortStream = null;
        private List<byte[]> _packetsIn = new List<byte[]>();
        private List<byte> _rxBuffer = new List<byte>();
        private bool _packetTooLong = false;
        private List<byte> _packetOut;
        private CommState _rxState = CommState.Idle;
        private bool _streamOpen = false;
        private PacketStream _packetStream = null;

        private bool _disposed = false;
        /// <summary>
        /// Guards the receive state machine, the rx buffer and the packet queue, which are touched
        /// from thread-pool callbacks and from callers.
        /// </summary>
        private object _comPortEventLock = new object();
        private EventHandler _packetReceived;
        private EventHandler<CommErrorEventArgs> _commError;

        /// <summary>Fires whenever a new complete packet is received.</summary>
        public event EventHandler PacketReceived
        {
            // Synchronized accessors lock on this instance, so adding and removing handlers cannot
            // race with each other.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _packetReceived += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _packetReceived -= value; }
        }

        /// <summary>Fires whenever an communication error occurs.</summary>
        public event EventHandler<CommErrorEventArgs> CommError
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _commError += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _commError -= value; }
        }


        #region Public Properties

        /// <summary>Gets a value indicating whether the port is open.</summary>
        public bool IsOpen { get { return this.Stream != null ? _streamOpen : (_comPort != null && _comPort.IsOpen); } }

        /// <summary>
        /// Gets or sets a stream that replaces the serial port named by ComPortName. Its owner opens,
        /// closes and sets the speed of it; OpenPort and ClosePort only start and stop using it.
        /// </summary>
        public Stream Stream { get; set; }

        /// <summary>Gets the number of packets ready to read.</summary>
        public int PacketsToRead { get { return _packetsIn.Count; } }

        /// <summary>Gets or sets the minimum transmit timeout, in milliseconds. If sending a packet will take longer than this, a higher timeout based on the transfer size is used.</summary>
        public int MinTxTimeout { get; set; }

        /// <summary>Gets or sets a value that determines how RTS is handled.</summary>
        public CommRtsControl RtsControl { get; set; }

        /// <summary>Gets the underlying SerialPort.</summary>
        public SerialPort SerialPort { get { return _comPort; } }

        /// <summary>Gets or sets the baud rate.</summary>
        public int BaudRate { get; set; }

        /// <summary>Gets or sets the COM port name.</summary>
        public string ComPortName { get; set; }

        /// <summary>Gets the framing overhead, in bytes.</summary>
        public static int FramingBytesCount { get { return 5; } }

        #endregion


        /// <summary>Initializes a new instance of the Comm class.</summary>
        public Comm()
        {
            this.MinTxTimeout = 100;
            this.RtsControl = CommRtsControl.SetOnOpen;
        }


        #region Public Methods

        /// <summary>Opens the serial port.</summary>
        public void OpenPort()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("Comm");
            }

            if (this.IsOpen)
            {
                throw new InvalidOperationException("Port is already open.");
            }

            if (this.Stream != null)
            {
                _streamOpen = true;
                this.ClearBuffers();
                this.StartStreamReader();
                return;
            }

            this.GetNewComPort();

            try
            {
                _comPort.Open();
                _comPortStream = _comPort.BaseStream;
            }
            catch (IOException ex)
            {
                _logger.DebugException("Exception", ex);
                this.DisposeComPort(_comPort);
                throw;
            }

            this.ClearBuffers();
        }

        /// <summary>Closes the serial port.</summary>
        public void ClosePort()
        {
            _streamOpen = false;
            this.DisposeComPort(_comPort);
        }

        /// <summary>Writes to the COM port.</summary>
        public void WritePort(byte[] buffer, int offset, int count)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("Comm");
            }

            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            if (!this.IsOpen)
            {
                throw new InvalidOperationException("Port is closed.");
            }

            try
            {
                if (this.Stream != null)
                {
                    this.Stream.Write(buffer, offset, count);
                    this.Stream.Flush();
                    return;
                }

                // Transmit time is count * 10 bits / baud, in ms, plus MinTxTimeout; e.g. 100
                // bytes at 9600 baud gives ceil(104.17) = 105 + 100 = 205 ms.
                _comPort.WriteTimeout = (int)Math.Ceiling((double)count * 10 / this.BaudRate * 1000) + this.MinTxTimeout;
                _comPort.Write(buffer, offset, count);
            }
            catch (IOException ex)
            {
                _logger.DebugException("Exception", ex);
                // An IO failure drops the port, so IsOpen turns false and the caller must call
                // OpenPort again.
                _streamOpen = false;
                this.DisposeComPort(_comPort);
                throw;
            }
        }

        /// <summary>Discards received packets and the contents of the COM port receive buffer.</summary>
        public void ClearBuffers()
        {
            lock (_comPortEventLock)
            {
                _packetsIn.Clear();
                _rxBuffer.Clear();
                // Resetting the state means a half-received packet is abandoned rather than merged
                // with new bytes.
                _rxState = CommState.Idle;

                try
                {
                    if (this.IsOpen && _comPort != null)
                    {
                        _comPort.DiscardInBuffer();
                    }
                }
                catch (IOException ex)
                {
                    _logger.DebugException("Exception", ex);
                    this.DisposeComPort(_comPort);
                    throw;
                }
            }
        }

        /// <summary>Serially transmit a packet without waiting for a response. Adds framing bytes and CRC.</summary>
        /// <returns>Total bytes in the packet after applying framing and stuffing.</returns>
        /// <param name="data">The array containing the data to send in the packet.</param>
        public int SendPacket(byte[] data)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("Comm");
            }

            _packetOut = new List<byte>(data);

            // The CRC covers the unstuffed payload only and is appended high byte first, matching
            // CheckAndRemoveCrc.
            ushort crc = CCITT.GetCRC(data);
            _packetOut.Add((byte)(crc >> 8));
            _packetOut.Add((byte)crc);

            // Stuffing is applied after the CRC so CRC bytes equal to 0x04, 0x05 or 0x55 are
            // escaped too.
            _packetOut = new List<byte>(StuffData(_packetOut.ToArray()));
            // Frame is 0x55 0x55, stuffed data and CRC, then 0x04; the five framing bytes match
            // FramingBytesCount before stuffing.
            _packetOut.InsertRange(0, new byte[] { CommControlByte.STX, CommControlByte.STX });
            _packetOut.Add(CommControlByte.ETX);

            this.WritePort(_packetOut.ToArray(), 0, _packetOut.Count);

            return _packetOut.Count;
        }

        /// <summary>Re-transmits the last packet sent with SendPacket. If nothing has been sent, this will have no effect.</summary>
        public void ResendPacket()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("Comm");
            }

            // _packetOut holds the fully framed bytes, so resending repeats the exact same stream.
            if (_packetOut != null)
            {
                this.WritePort(_packetOut.ToArray(), 0, _packetOut.Count);
            }
        }

        /// <summary>Returns the Rx packet that has been waiting the longest. Returns null if no packets are available.</summary>
        public byte[] GetPacket()
        {
            byte[] packet;

            lock (_comPortEventLock)
            {
                if (_packetsIn.Count == 0)
                {
                    return null;
                }

                packet = _packetsIn[0];
                _packetsIn.RemoveAt(0);
            }

            return packet;
        }

        /// <summary>Closes the Stream.</summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion


        /// <summary>
        /// Starts the thread that reads packets from the stream through a PacketStream, unless one
        /// already reads this stream. It runs until the stream fails or is replaced, or this
        /// instance is disposed; packets that arrive while the port is closed are dropped.
        /// </summary>
        private void StartStreamReader()
        {
            if (_packetStream != null && _packetStream.Stream == this.Stream)
            {
                return;
            }

            _packetStream = new PacketStream(this.Stream);
            Thread reader = new Thread(this.StreamReaderThread);
            reader.IsBackground = true;
            reader.Name = "Comm stream reader";
            reader.Start(_packetStream);
        }

        private void StreamReaderThread(object state)
        {
            PacketStream packetStream = (PacketStream)state;

            while (!_disposed && packetStream == _packetStream)
            {
                byte[] packet;
                try
                {
                    packet = packetStream.GetPacket();
                }
                catch (TimeoutException)
                {
                    // Nothing came in time, the stream is at its end for now, or only junk came.
                    Thread.Sleep(10);
                    continue;
                }
                catch (OperationErrorException)
                {
                    // CRC mismatch, or a frame too short to hold one.
                    if (this.IsOpen)
                    {
                        this.HandleCommError(CommErrorType.Crc);
                    }
                    continue;
                }
                catch (Exception ex)
                {
                    _logger.DebugException("Exception", ex);
                    if (packetStream == _packetStream)
                    {
                        _packetStream = null;
                        if (this.IsOpen)
                        {
                            _streamOpen = false;
                            this.HandleCommError(CommErrorType.ComPort, "Stream error: " + ex.Message);
                        }
                    }
                    return;
                }

                if (this.IsOpen && packetStream == _packetStream)
                {
                    lock (_comPortEventLock)
                    {
                        _packetsIn.Add(packet);
                    }
                    this.FirePacketReceivedEvent();
                }
            }
        }

        /// <summary>Sets up a new comPort instance.</summary>
        private void GetNewComPort()
        {
            bool hadComPort = (_comPort != null);

            this.DisposeComPort(_comPort);
            // When a previous port existed, a short pause gives the driver time to release it
            // before it is opened again.
            if (hadComPort)
            {
                Thread.Sleep(300);
            }

            _comPort = new SerialPort();
            _comPort.PortName = this.ComPortName;
            _comPort.BaudRate = this.BaudRate;
            if (this.RtsControl == CommRtsControl.FlowControl)
            {
                _comPort.Handshake = Handshake.RequestToSend;
            }
            else
            {
                _comPort.Handshake = Handshake.None;
            }

            if (this.RtsControl == CommRtsControl.SetOnOpen)
            {
                _comPort.RtsEnable = true;
            }

            // A fresh SerialPort needs its handlers attached each time, because the old instance
            // and its handlers are disposed.
            _comPort.DataReceived += new SerialDataReceivedEventHandler(this.comPort_DataReceived);
            _comPort.ErrorReceived += new SerialErrorReceivedEventHandler(this.comPort_ErrorReceived);
        }

        /// <summary>Process a received byte. Returns true if a packet is completed in this call.</summary>
        private bool ProcessByteIn(byte dataByte)
        {
        #region Packet reception state machine

            // Packets start with two 0x55 bytes, 0x05 escapes the next byte, and an unescaped 0x04
            // ends the packet.
            switch (_rxState)
            {
                // not in packet, and char is not a start sequence
                case CommState.Idle:
                    if (dataByte == CommControlByte.STX)
                    {
                        _rxState = CommState.StartOfPacket;
                    }
                    break;

                // first 0x55 was received, waiting for second
                case CommState.StartOfPacket:
                    if (dataByte == CommControlByte.STX)
                    {
                        _rxBuffer.Clear();
                        _packetTooLong = false;
                        _rxState = CommState.Data;
                    }
                    else
                    {
                        _rxState = CommState.Idle;
                    }
                    break;

                // currently in a packet
                case CommState.DataLinkEscape:
                case CommState.Data:
                    bool foundTerminator = false;
                    switch (dataByte)
                    {
                        // start code restarts the packet, unless it was escaped
                        case CommControlByte.STX:
                            if (_rxState != CommState.DataLinkEscape)
                            {
                                // An unescaped 0x55 inside a packet is taken as the first byte of
                                // a new start sequence, discarding the current packet on the
                                // second 0x55.
                                _rxState = CommState.StartOfPacket;
                            }
                            else
                            {
                                _rxState = CommState.Data;
                                if (_rxBuffer.Count < _maxPacketLength)
                                {
                                    _rxBuffer.Add(dataByte);
                                }
                                else
                                {
                                    _packetTooLong = true;
                                }
                            }
                            break;

                        // end code
                        case CommControlByte.ETX:
                            if (_rxState != CommState.DataLinkEscape)
                            {
                                // Fewer than three bytes cannot hold the two CRC bytes plus any
                                // payload, so the frame is dropped silently.
                                if (_rxBuffer.Count < 3)
                                {
                                    _rxState = CommState.Idle;
                                }
                                else if (_packetTooLong)
                                {
                                    // HandleCommError clears the buffer and returns to Idle, so a
                                    // failed packet is never queued.
                                    this.HandleCommError(CommErrorType.PacketTooLong);
                                }
                                else if (!this.CheckAndRemoveCrc())
                                {
                                    this.HandleCommError(CommErrorType.Crc);
                                }
                                else
                                {
                                    _packetsIn.Add(_rxBuffer.ToArray());
                                    _rxState = CommState.Idle;
                                    foundTerminator = true;
                                }
                            }
                            else
                            {
                                _rxState = CommState.Data;
                                if (_rxBuffer.Count < _maxPacketLength)
                                {
                                    _rxBuffer.Add(dataByte);
                                }
                                else
                                {
                                    _packetTooLong = true;
                                }
                            }
                            break;

                        // stuffing code
                        case CommControlByte.DLE:
                            if (_rxState != CommState.DataLinkEscape)
                            {
                                _rxState = CommState.DataLinkEscape;
                            }
                            else
                            {
                                _rxState = CommState.Data;
                                if (_rxBuffer.Count < _maxPacketLength)
                                {
                                    _rxBuffer.Add(dataByte);
                                }
                                else
                                {
                                    _packetTooLong = true;
                                }
                            }
                            break;

                        // data
                        default:
                            _rxState = CommState.Data;
                            if (_rxBuffer.Count < _maxPacketLength)
                            {
                                _rxBuffer.Add(dataByte);
                            }
                            else
                            {
                                _packetTooLong = true;
                            }
                            break;
                    }
                    // if a terminator byte was found, packet reception is complete
                    return foundTerminator;
            }

        #endregion

            return false;
        }

        /// <summary>Checks the CRC value of the message in _rxBuffer, and strips it from the rx packet if valid.</summary>
        /// <returns>Returns true if CRC is good. Returns false if CRC check failed.</returns>
        private bool CheckAndRemoveCrc()
        {
            // The last two bytes are the CRC, high byte first; they are removed before the payload
            // CRC is computed.
            ushort crcIn = (ushort)((_rxBuffer[_rxBuffer.Count - 2] << 8) | (_rxBuffer[_rxBuffer.Count - 1] & 0xFF));
            _rxBuffer.RemoveRange(_rxBuffer.Count - 2, 2);

            return (CCITT.GetCRC(_rxBuffer.ToArray()) == crcIn);
        }

        /// <summary>Data stuffing. Prefixes 0x04, 0x05, and 0x55 bytes with a 0x05 escape byte.</summary>
        private static byte[] StuffData(byte[] data)
        {
            List<byte> dataOut = new List<byte>();

            foreach (byte dataByte in data)
            {
                switch (dataByte)
                {
                    case CommControlByte.ETX:
                    case CommControlByte.DLE:
                    case CommControlByte.STX:
                        dataOut.Add(CommControlByte.DLE);
                        dataOut.Add(dataByte);
                        break;

                    default:
                        dataOut.Add(dataByte);
                        break;
                }
            }

            return dataOut.ToArray();
        }

        private void HandleCommError(CommErrorType error)
        {
            this.HandleCommError(new CommErrorEventArgs(error));
        }

        private void HandleCommError(CommErrorType error, string message)
        {
            this.HandleCommError(new CommErrorEventArgs(error, message));
        }

        private void HandleCommError(CommErrorEventArgs args)
        {
            _rxBuffer.Clear();
            _rxState = CommState.Idle;

            // The event is raised on a pool thread so handlers never run while the receive lock is
            // held.
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.HandleCommErrorCallback), args);
        }

        private void HandleCommErrorCallback(object args)
        {
            EventHandler<CommErrorEventArgs> curHandler = _commError;
            if (curHandler != null)
            {
                curHandler(this, (CommErrorEventArgs)args);
            }
        }

        private void FirePacketReceivedEvent()
        {
            EventHandler curHandler = _packetReceived;
            if (curHandler != null)
            {
                curHandler(this, new EventArgs());
            }
        }

        // Com port DataReceived callback
        private void comPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (e.EventType == SerialData.Eof)
            {
                return;
            }

            // Reading is moved to a pool thread; the handler then processes bytes under the
            // receive lock.
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.ComPortDataReceivedHandler), sender);
        }

        private void ComPortDataReceivedHandler(object sender)
        {
            SerialPort port = (SerialPort)sender;

            bool foundPacket = false;

            lock (_comPortEventLock)
            {
                try
                {
                    // Reading stops after one complete packet so PacketReceived fires once per
                    // packet; remaining bytes are read by the handler queued again below.
                    while ((!foundPacket) && port.IsOpen && (port.BytesToRead > 0))
                    {
                        foundPacket = this.ProcessByteIn((byte)port.ReadByte());
                    }
                }
                catch (IOException ex)
                {
                    _logger.DebugException("Exception", ex);
                    this.DisposeComPort(port);
                    this.HandleCommError(CommErrorType.ComPort, "COM Port error: " + ex.Message);
                    return;
                }
                catch (InvalidOperationException ex)
                {
                    // Thrown when the port closes during reading; the bytes are simply abandoned.
                    _logger.DebugException("Exception", ex);
                    return;
                }
            }

            if (foundPacket)
            {
                // Fired outside the lock so handlers can call GetPacket without deadlocking.
                this.FirePacketReceivedEvent();
                // Bytes of a next packet that came in the same burst raise no new DataReceived.
                ThreadPool.QueueUserWorkItem(new WaitCallback(this.ComPortDataReceivedHandler), sender);
            }
        }

        // Com port ErrorReceived callback
        private void comPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            WaitCallback callback = new WaitCallback(this.ComPortErrorReceivedCallback);
            object[] args = new object[] { sender, new CommErrorEventArgs(e.EventType) };
            ThreadPool.QueueUserWorkItem(callback, args);
        }

        private void ComPortErrorReceivedCallback(object state)
        {
            object[] args = (object[])state;

            SerialPort port = (SerialPort)args[0];
            CommErrorEventArgs errArgs = (CommErrorEventArgs)args[1];

            lock (_comPortEventLock)
            {
                // Errors queued for a port that has since been replaced or closed would otherwise
                // reset the state of the current port.
                if (port != _comPort || (!port.IsOpen))
                {
                    // port has been changed or closed since the event fired, so ignore this event
                    return;
                }

                this.HandleCommError(errArgs);
            }
        }

        private void DisposeComPort(SerialPort port)
        {
            Stream stream;

            // The stored stream is used for the current port because BaseStream throws once the
            // port is closed.
            if (port == _comPort)
            {
                stream = _comPortStream;
            }
            else
            {
                stream = port.BaseStream;
            }

            if (stream != null)
            {
                try
                {
                    stream.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.DebugException("Exception", ex);
                }

                if (stream == _comPortStream)
                {
                    _comPortStream = null;
                }
            }

            // The port passed in is disposed; _comPort is cleared only when it is that port.
            if (port != null)
            {
                try
                {
                    port.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.DebugException("Exception", ex);
                }

                if (port == _comPort)
                {
                    _comPort = null;
                }
            }
        }

        // Dispose(bool disposing) executes in two distinct scenarios:
        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If disposing equals false, the method has been called by the
        // runtime from inside the finalizer and you should not reference
        // other objects. Only unmanaged resources can be disposed.
        private void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!_disposed)
            {
                // If disposing equals true, dispose all managed
                // and unmanaged resources.
                if (disposing)
                {
                    this.DisposeComPort(_comPort);
                }

                // Note disposing has been done.
                _disposed = true;
            }
        }
    }
}
