using System;

namespace ZenraTo
{
    /// <summary>
    /// Exception indicating the error with underlying stream.
    /// </summary>
    [Serializable]
    public class StreamException : Exception
    {
        /// <summary>
        /// Thrown when the underlying stream fails; all three constructors only pass their
        /// arguments on to Exception.
        /// </summary>
        public StreamException() { }
        public StreamException(string message) : base(message) { }
        public StreamException(string message, Exception innerException) : base(message, innerException) { }
    }
}
