using Cyreza.EllaNor;

namespace ZenraTo.Firmware
{
    /// <summary>
    /// Defines a belonging operator and version to use to determine whether a given bootloader version
    /// matches.
    /// </summary>
    public class BootloaderVersionRule
    {
        /// <summary>
        /// Defines a binary operator to use on a version number to determine a match.
        /// </summary>
        public enum VersionOperand : byte
        {
            /// <summary>
            /// Determines equality of a given version number with <c>Version</c>.
            /// </summary>
            Eq = (byte)'=',
            /// <summary>
            /// Determines less-than of a given version number with <c>Version</c>.
            /// </summary>
            Lt = (byte)'<',
            /// <summary>
            /// Determines greater-than of a given version number with <c>Version</c>.
            /// </summary>
            Gt = (byte)'>',
            /// <summary>
            /// Determines less-than or equal-to of a given version number with <c>Version</c>.
            /// </summary>
            LtEq = (byte)'-',
            /// <summary>
            /// Determines greater-than or equal-to of a given version number with <c>Version</c>.
            /// </summary>
            GtEq = (byte)'+'
        }

        /// <summary>
        /// Gets or sets the bootloader version to test against.
        /// </summary>
        public Version16 Version { get; set; }
        /// <summary>
        /// Gets or sets the math logic operator to use to test the bootloader version against
        /// <c>Version</c>.
        /// </summary>
        public VersionOperand Operand { get; set; }
        /// <summary>
        /// Gets or sets the 0-based index into a set of firmares where the matching firmware is located.
        /// </summary>
        public int FirmwareIndex { get; set; }

        /// <summary>
        /// Instantiate a new <c>BootloaderVersionRule</c> instance, defaulting to the
        /// <c>VersionOperand.GtEq</c> operator type.
        /// </summary>
        public BootloaderVersionRule()
        {
            // The default rule (>= 0.0) matches every version but points at index -1, so
            // FirmwareIndex must be set before it is used.
            this.Version = new Version16(0, 0);
            this.Operand = VersionOperand.GtEq;
            this.FirmwareIndex = -1;
        }

        /// <summary>
        /// Tests whether a given bootloader version if a match for the current rule.
        /// </summary>
        /// <param name="version">Bootloader version to test.</param>
        /// <returns><c>bool</c></returns>
        public bool Matches(Version16 version)
        {
            // Operand values are the ASCII characters '=', '<', '>', '-' and '+'; any other byte
            // never matches.
            switch (Operand)
            {
                case BootloaderVersionRule.VersionOperand.Eq:
                    return version == Version;
                case BootloaderVersionRule.VersionOperand.Lt:
                    return version < Version;
                case BootloaderVersionRule.VersionOperand.LtEq:
                    return version <= Version;
                case BootloaderVersionRule.VersionOperand.Gt:
                    return version > Version;
                case BootloaderVersionRule.VersionOperand.GtEq:
                    return version >= Version;
                default:
                    return false;
            }
        }
    }
}
