using System;
using System.Globalization;

namespace Cyreza.EllaNor
{
    /// <summary>
    /// Select items from an Int128
    /// </summary>
    public class Int128 : IComparable<Int128>
    {
        /// <summary>
        /// Number of bytes in the value
        /// </summary>
        public const int ByteCount = 16;

        /// <summary>
        /// The data
        /// </summary>
        private byte[] data;

        /// <summary>
        /// Is valid
        /// </summary>
        public bool IsValid
        {
            // An instance may hold no data, because both constructors leave data null on bad input
            // instead of throwing.
            get { return data != null && data.Length == ByteCount; }
        }

        /// <summary>
        /// Construct for an aray
        /// </summary>
        /// <param name="array"></param>
        public Int128 (byte[] array)
        {
            if (array == null || array.Length != ByteCount) { return; }
            // The caller's array is kept rather than copied, so later changes to it show up here.
            data = array;
        }

        /// <summary>
        /// Construct with String of hex bytes representing the array
        /// </summary>
        /// <param name="s"></param>
        public Int128 (string s)
        {
            // Needs exactly 32 hex characters, two per byte, with no separators or prefix.
            if (s == null || s.Length != 32) { return; }
            data = new byte[ByteCount];
            for (int i = 0; i < ByteCount; i++)
            {
                // Each pair is read with the invariant culture, and either case of hex digit is
                // accepted.
                if (!byte.TryParse (
                    s.Substring (i * 2, 2),
                    NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture,
                    out data[i]))
                {
                    // One bad pair drops the whole value so nothing stays partly filled.
                    data = null;
                    return;
                }
            }
        }

        /// <summary>
        /// Get the raw bytes
        /// </summary>
        /// <returns></returns>
        public byte[] GetBytes ()
        {
            return data;
        }

        /// <summary>
        /// to string
        /// </summary>
        /// <returns></returns>
        public override string ToString ()
        {
            if (data != null && data.Length > 0)
            {
                string s = "";
                foreach (byte b in data)
                {
                    s += String.Format (CultureInfo.InvariantCulture, "{0:X2}", b);
                }
                return s;
            }
            // An invalid instance prints as null rather than an empty string.
            return null;
        }

        /// <summary>
        /// Compare to other
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public int CompareTo (Int128 other)
        {
            // Fixed-width uppercase hex, so ordinal string order matches byte order with the first
            // byte most significant. A null other throws; invalid instances compare as null
            // strings and sort first.
            return String.Compare (ToString (), other.ToString (), StringComparison.Ordinal);
        }
    }
}
