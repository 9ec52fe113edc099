using Cyreza.EllaNor;

namespace ZenraTo
{
    /// <summary>
    /// Class provides a wrapper around the AssemblyRev of a firmware assembly.  The class is designed to work with old (hardware) version numbers.  
    /// If there is no AssemblyRev value then HWRev value is returned.
    /// </summary>
    public class AssemblyRevision
    {
        /// <summary>
        /// Returns the hardware revision.  If there is no HwRevision return the AssemblyRev.
        /// </summary>
        public Version16 HwRevision
        {
            // When the hardware revision is unset, the assembly revision is returned in its place,
            // so a value set through either property is visible through both.
            get { return hwRevision.IsZero ? (Version16)assemblyRev : hwRevision; }
            set { hwRevision = value; }
        }
        private Version16 hwRevision = new Version16();

        /// <summary>
        /// Returns the assembly revision.  If the assemblyRev does not exist returns the hwRevision.
        /// </summary>
        public Version24 AssemblyRev
        {
            get { return assemblyRev.IsZero ? (Version24)hwRevision : assemblyRev; }
            set { assemblyRev = value; }
        }
        private Version24 assemblyRev = new Version24();

        public AssemblyRevision()
        {
        }

        /// <summary>
        /// The string is parsed as a 24-bit assembly revision first, and as a 16-bit hardware
        /// revision only if that parse throws. Any exception from the second parse reaches the
        /// caller.
        /// </summary>
        public AssemblyRevision(string version)
        {
            try
            {
                AssemblyRev = new Version24(version);
            }
            catch
            {
                HwRevision = new Version16(version);
            }
        }

        /// <summary>
        /// True if the HwRevision is zero.
        /// </summary>
        /// <returns>True if the HwRevision is zero.</returns>
        public bool IsHwRevisionZero()
        {
            return hwRevision.IsZero;
        }

        /// <summary>
        /// These read the backing fields, not the properties, so they report what was actually set
        /// instead of the fallback value.
        /// </summary>
        public bool IsAssemblyRevZero()
        {
            return assemblyRev.IsZero;
        }

        /// <summary>
        /// Returns a string representation of the HwRevision value.
        /// </summary>
        /// <returns>A string representation of the HwRevision value.</returns>
        public override string ToString()
        {
            return assemblyRev.IsZero ? HwRevision.ToString() : AssemblyRev.ToString();
        }

        /// <summary>
        /// Equality compares only the effective assembly revision, so an instance holding just a
        /// hardware revision can equal one holding the matching assembly revision.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as AssemblyRevision;
            return other != null && AssemblyRev == other.AssemblyRev;
        }

        /// <summary>
        /// The hash uses the same effective value as Equals, so equal instances hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return AssemblyRev.GetHashCode();
        }
    }
}
