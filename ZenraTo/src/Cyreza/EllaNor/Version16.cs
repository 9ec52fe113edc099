using System;
using System.Globalization;

namespace Cyreza.EllaNor
{
    /// <summary>
    /// 16-bit (2 byte) version
    /// </summary>
    public struct Version16
    {
        /// <summary>
        /// Major version
        /// </summary>
        public byte Major { get; private set; }

        /// <summary>
        /// Minor version
        /// </summary>
        public byte Minor { get; private set; }

        /// <summary>
        /// Packed version
        /// </summary>
        public ushort Packed
        {
            // Major fills the high byte and Minor the low byte, so 1.2 packs to 0x0102 (258) and
            // ordering the packed value orders by major first, then minor.
            get { return (ushort)(Major<<8 | Minor); }
        }

        /// <summary>
        /// Whether both parts are zero (the version is not set)
        /// </summary>
        public bool IsZero
        {
            get { return Packed == 0; }
        }

        /// <summary>
        /// Array constructor
        /// </summary>
        /// <param name="major"></param>
        /// <param name="minor"></param>
        public Version16 (byte major, byte minor) : this ()
        {
            Major = major;
            Minor = minor;
        }

        /// <summary>
        /// 16-bit constructor
        /// </summary>
        /// <param name="revision"></param>
        public Version16 (ushort revision) : this ()
        {
            // Inverse of Packed: 0x0102 splits into major 1 (high byte) and minor 2 (low byte).
            Major = (byte)(revision >> 8);
            Minor = (byte)revision;
        }

        /// <summary>
        /// string constructor
        /// </summary>
        /// <param name="s"></param>
        public Version16 (string s) : this ()
        {
            // Needs exactly one dot, so "1", "1.2.3" and "1." are rejected; a null string throws
            // before any check.
            string[] parts = s.Split ('.');
            if (parts.Length != 2)
            {
                throw new FormatException ("Version is not in Major.Minor format.");
            }
            byte major;
            // NumberStyles.None allows digits only, so signs, spaces and hex are rejected, and
            // values above 255 fail as overflow.
            if (!byte.TryParse (parts[0], NumberStyles.None, CultureInfo.CurrentCulture, out major))
            {
                throw new FormatException ("Major version is not a valid number.");
            }
            byte minor;
            if (!byte.TryParse (parts[1], NumberStyles.None, CultureInfo.CurrentCulture, out minor))
            {
                throw new FormatException ("Minor version is not a valid number.");
            }
            // Fields are only set once both parts parse, so a failed parse never leaves a
            // half-built value.
            Major = major;
            Minor = minor;
        }

        /// <summary>
        /// To string
        /// </summary>
        /// <returns></returns>
        public override string ToString ()
        {
            // Prints decimal without padding, so 1.5 and 1.05 both print as "1.5"; the string
            // constructor reads that text back to the same value.
            return string.Format (CultureInfo.CurrentCulture, "{0}.{1}", Major, Minor);
        }

        /// <summary>
        /// Get hash code
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode ()
        {
            // The packed value is unique for every major and minor pair, so equal hash codes mean
            // equal versions.
            return Packed;
        }

        /// <summary>
        /// equals
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals (Object obj)
        {
            // Safe to compare hash codes because they are the full packed value, so no two
            // different versions collide.
            return obj is Version16 && GetHashCode () == obj.GetHashCode ();
        }

        /// <summary>
        /// Less-than operator
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public static bool operator < (Version16 v1, Version16 v2)
        {
            return v1.Packed < v2.Packed;
        }

        /// <summary>
        /// Greater-than operator
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public static bool operator > (Version16 v1, Version16 v2)
        {
            return v1.Packed > v2.Packed;
        }

        /// <summary>
        /// Less-than or equals operator
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public static bool operator <= (Version16 v1, Version16 v2)
        {
            return v1.Packed <= v2.Packed;
        }

        /// <summary>
        /// Greater-than or equals operator
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public static bool operator >= (Version16 v1, Version16 v2)
        {
            return v1.Packed >= v2.Packed;
        }

        /// <summary>
        /// Equals operator
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public static bool operator == (Version16 v1, Version16 v2)
        {
            return v1.Packed == v2.Packed;
        }

        /// <summary>
        /// Not-equals operator
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public static bool operator != (Version16 v1, Version16 v2)
        {
            return v1.Packed != v2.Packed;
        }
    }
}
