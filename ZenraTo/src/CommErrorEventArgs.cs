using System;
using System.IO.Ports;

namespace ZenraTo
{
    /// <summary>Provides data for Comm Error events.</summary>
    public class CommErrorEventArgs : EventArgs
    {
        /// <summary>Initializes a new instance of CommErrorEventArgs with the specified error.</summary>
        public CommErrorEventArgs(CommErrorType err) : this(err, null) { }

        /// <summary>Initializes a new instance of CommErrorEventArgs with the specified error and message.</summary>
        public CommErrorEventArgs(CommErrorType err, string message)
        {
            this.EventType = err;
            // SerialError stays null for every error raised through this constructor; only the
            // SerialError constructor sets it.
            this.SerialError = null;

            // A null message falls back to a default text for known types; any other type leaves
            // Message null.
            if (message == null)
            {
                switch (this.EventType)
                {
                    case CommErrorType.ComPort:
                        this.Message = "COM port error.";
                        break;
                    case CommErrorType.Crc:
                        this.Message = "CRC check failed.";
                        break;
                    case CommErrorType.PacketTooLong:
                        this.Message = "Packet too long.";
                        break;
                }
            }
            else
            {
                this.Message = message;
            }
        }

        /// <summary>Initializes a new instance of CommErrorEventArgs with the specified SerialError.</summary>
        public CommErrorEventArgs(SerialError err)
        {
            this.EventType = CommErrorType.ComPort;
            // The SerialError name is appended so handlers can tell frame, overrun and parity
            // errors apart from the text alone.
            this.Message = "COM port error (" + err.ToString() + ").";
            this.SerialError = err;
        }

        /// <summary>Gets the type of the CommError.</summary>
        public CommErrorType EventType { get; private set; }

        /// <summary>Gets the Message.</summary>
        public string Message { get; private set; }

        /// <summary>Gets the SerialError, if the CommError is of type ComPort.</summary>
        public SerialError? SerialError { get; private set; }
    }
}
