using System;
using System.Globalization;

namespace Cyreza.EllaNor
{
    /// <summary>
    /// 24-bit (3 byte) version
    /// </summary>
    public struct Version24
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
        /// Build version
        /// </summary>
        public byte Build { get; private set; }

        /// <summary>
        /// Packed version, major in the high byte
        /// </summary>
        public int Packed
        {
            get { return Major << 16 | Minor << 8 | Build; }
        }

        /// <summary>
        /// Whether all three parts are zero (the version is not set)
        /// </summary>
        public bool IsZero
        {
            get { return Packed == 0; }
        }

        /// <summary>
        /// Bytes constructor
        /// </summary>
        public Version24 (byte major, byte minor, byte build) : this ()
        {
            Major = major;
            Minor = minor;
            Build = build;
        }

        /// <summary>
        /// string constructor, "Major.Minor.Build"
        /// </summary>
        public Version24 (string s) : this ()
        {
            string[] parts = s.Split ('.');
            if (parts.Length != 3)
            {
                throw new FormatException ("Version is not in Major.Minor.Build format.");
            }
            byte[] values = new byte[3];
            for (int i = 0; i < 3; i++)
            {
                if (!byte.TryParse (parts[i], NumberStyles.None, CultureInfo.CurrentCulture, out values[i]))
                {
                    throw new FormatException ("Version part is not a valid number.");
                }
            }
            Major = values[0];
            Minor = values[1];
            Build = values[2];
        }

        /// <summary>
        /// A 16-bit version is the 24-bit version with build 0.
        /// </summary>
        public static explicit operator Version24 (Version16 version)
        {
            return new Version24 (version.Major, version.Minor, 0);
        }

        /// <summary>
        /// A 24-bit version drops its build part as a 16-bit version.
        /// </summary>
        public static explicit operator Version16 (Version24 version)
        {
            return new Version16 (version.Major, version.Minor);
        }

        public override string ToString ()
        {
            return string.Format (CultureInfo.CurrentCulture, "{0}.{1}.{2}", Major, Minor, Build);
        }

        public override int GetHashCode ()
        {
            return Packed;
        }

        public override bool Equals (Object obj)
        {
            return obj is Version24 && GetHashCode () == obj.GetHashCode ();
        }

        public static bool operator == (Version24 v1, Version24 v2)
        {
            return v1.Packed == v2.Packed;
        }

        public static bool operator != (Version24 v1, Version24 v2)
        {
            return v1.Packed != v2.Packed;
        }
    }
}
