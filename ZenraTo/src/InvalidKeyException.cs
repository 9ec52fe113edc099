/*
 * Exception that carries the Int128 key it reports alongside its message.
 */
using System;
using Cyreza.EllaNor;

namespace ZenraTo
{
    public class InvalidKeyException:Exception
    {
        public Int128 Key { get; private set; }

        public InvalidKeyException(string message, Int128 key):base(message)
        {
            Key = key;
        }
    }
}
