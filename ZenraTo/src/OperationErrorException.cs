/*
 * Exception for a failed operation that can carry an ErrorCode with its message; the two
 * constructors without an errorCode argument leave ErrorCode at its default value.
 */
using System;

namespace ZenraTo
{
    public class OperationErrorException: Exception
    {
        public ErrorCode ErrorCode { get; set; }

        public OperationErrorException(string message) : base(message) { }

        public OperationErrorException(string message, Exception innerException) : base(message, innerException) { }

        public OperationErrorException(string message, ErrorCode errorCode) : base(message) { ErrorCode = errorCode; }

        public OperationErrorException(string message, Exception innerException, ErrorCode errorCode) : base(message, innerException) { ErrorCode = errorCode; }
    }
}
