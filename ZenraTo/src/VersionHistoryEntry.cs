/*
 * Decodes one packed 32-bit version-history value into three flag bits and a version.
 */
using System;
using Cyreza.EllaNor;

namespace ZenraTo
{
    public class VersionHistoryEntry
    {
        public Version Version { get; private set; }
        public bool IsBootloaderFw { get; private set; }
        public bool DevInitialized { get; private set; }
        public bool IsUnlocked { get; private set; }

        public VersionHistoryEntry(uint rawValue)
        {
            IsBootloaderFw = ((rawValue & 0x00800000) != 0);
            // Unlike the other two flags, this one is true when its bit is clear.
            DevInitialized = ((rawValue & 0x00400000) == 0);
            IsUnlocked = ((rawValue & 0x00200000) != 0);

            // Major is bits 16-19, minor bits 11-15 and revision bits 6-10; for example,
            // 0x00012A80 gives 1.5.10.
            int major = (int)((rawValue & 0x000F0000) >> 16);
            int minor = (int)((rawValue & 0x0000F800) >> 11);
            int rev = (int)((rawValue & 0x000007C0) >> 6);

            // A 0.0 version leaves Version null.
            if(major == 0 && minor == 0)
            {
                Version = null;
                return;
            }

            // Bootloader entries omit the revision field.
            if (IsBootloaderFw)
            {
                Version = new Version(major, minor);
            }
            else
            {
                Version = new Version(major, minor, rev);
            }
        }
    }
}
