/*
 * Bundles an operation error's category, a device error code and a message into event data; the
 * shorter constructors set the code to ErrorCode.None and the message to an empty string.
 */
using System;

namespace ZenraTo
{
    /// <summary>
    /// Carries an error type, a device error code and a message.
    /// </summary>
    public class OperationErrorEventArgs : EventArgs
    {
        public OperationErrorType ErrorType { get; private set; }
        public ErrorCode ErrorCode { get; private set; }
        public string Message { get; private set; }

        public OperationErrorEventArgs(OperationErrorType error)
            : this(error, ErrorCode.None, "")
        {
        }

        public OperationErrorEventArgs(OperationErrorType error, string message)
            : this(error, ErrorCode.None, message)
        {
        }

        /// <summary>
        /// Only this constructor is handed a message without a check, so a null message stays null
        /// here.
        /// </summary>
        public OperationErrorEventArgs(OperationErrorType error, ErrorCode errorCode, string message)
        {
            ErrorType = error;
            ErrorCode = errorCode;
            Message = message;
        }
    }
}
