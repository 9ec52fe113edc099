using System;
using System.Linq;

namespace ZenraTo
{
    /// <summary>
    /// Exception indicating that the data sent back from the device is not a valid response, or the response to the command sent.
    /// </summary>
    [Serializable]
    public class InvalidResponseReceivedException: Exception
    {
        /// <summary>
        /// Each constructor only passes its message and inner exception on to Exception; this type
        /// adds no state of its own.
        /// </summary>
        public InvalidResponseReceivedException() { }
        public InvalidResponseReceivedException(string message) : base(message) { }
        public InvalidResponseReceivedException(string message, Exception innerException) : base(message, innerException) { }
    }
}
