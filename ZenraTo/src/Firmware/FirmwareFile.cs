/*
 * Parses a versioned firmware container from disk and exposes its compatible device IDs and a
 * FirmwareSet of bootloader rules and firmware images. Open reads, in order, a fixed six-byte
 * header, a two-character version, the device IDs, and then the rule and firmware tables. It stops
 * at the first failure and leaves IsValid false. Each firmware image is a FirmwareStream window
 * over the one open file, so all images read through the same file position and depend on that
 * file staying open. GetMemoryFirmwareSet copies the images out. Close or Dispose releases the
 * file and the parsed set, after which Open may be called again.
 */
using System;
using System.IO;
using System.Text;
using Cyreza.EllaNor;
using Cyreza.EllaNor.NativeTypeExtensions;

namespace ZenraTo.Firmware
{
    public class FirmwareFile : IDisposable
    {
        /// <summary>
        /// The type byte of a firmware table entry. Its byte underlying type is what lets
        /// Enum.IsDefined accept the (byte) cast used while parsing.
        /// </summary>
        private enum FirmwareType : byte
        {
            Normal                = 0x00,
            NormalIgnoreErrors    = 0x01,
            Validation            = 0x10
        }

        /// <summary>
        /// Null before Open and again after Dispose. A non-null value makes a second Open throw.
        /// </summary>
        private FileStream _file = null;
        /// <summary>
        /// Set by Dispose and cleared by Open, so a closed instance can be opened again.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Open accepts versions 2 through 5 inclusive. Any other version leaves IsValid false.
        /// </summary>
        public static int MinSupportedVersion { get { return 2; } }
        public static int MaxSupportedVersion { get { return 5; } }

        public string Path { get; private set; }
        public bool IsFirmwareFile { get; private set; }
        public bool IsValid { get; private set; }
        /// <summary>
        /// -1 if file was not parsed successfully.
        /// </summary>
        public int Version { get; private set; }
        /// <summary>
        /// Null if file was not parsed successfully.
        /// </summary>
        public ushort[] DeviceIDs { get; private set; }
        /// <summary>
        /// Null if file was not parsed successfully.
        /// </summary>
        public FirmwareSet FirmwareSet { get; private set; }

        public FirmwareFile(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            Path = path;
        }

        /// <summary>
        /// Resets every result before parsing, so a repeated parse never mixes with an earlier one.
        /// Each early return leaves IsValid false and the remaining results at their reset values.
        /// The file stays open on those returns, so Close is still needed.
        /// </summary>
        public void Open()
        {
            if (_file != null)
            {
                throw new InvalidOperationException("File is already open.");
            }

            IsValid = false;
            Version = -1;
            DeviceIDs = null;
            if (FirmwareSet != null)
            {
                FirmwareSet.Dispose();
                FirmwareSet = null;
            }

            _file = File.Open(Path, FileMode.Open, FileAccess.Read, FileShare.Read);
            _disposed = false;

            // Validate file header
            IsFirmwareFile = HeaderIsValid();
            if (!IsFirmwareFile)
            {
                return;
            }

            // Get file version
            Version = LoadVersion();
            // An out-of-range version such as 6 stays in Version while DeviceIDs and FirmwareSet
            // stay null. A failed read gives -1, which is also stopped here.
            if (Version < MinSupportedVersion ||
                Version > MaxSupportedVersion)
            {
                return;
            }

            // Read number of compatible devices and the device IDs
            DeviceIDs = LoadDeviceIDs();
            // From version 3 on, a zero count byte yields an empty array, and that file is
            // rejected here.
            if (DeviceIDs == null ||
                DeviceIDs.Length == 0)
            {
                return;
            }

            FirmwareSet = LoadFirmwareSet();
            if (FirmwareSet == null)
            {
                return;
            }

            IsValid = true;
        }

        public void Close()
        {
            Dispose();
        }

        /// <summary>
        /// Needs an open, valid file. Array.Clone gives a new rule array whose elements are copied
        /// shallowly, and each firmware is replaced by its own LoadIntoMemory result. The returned
        /// set is not stored on this object, so Dispose here does not dispose it.
        /// </summary>
        public FirmwareSet GetMemoryFirmwareSet()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(FirmwareFile));
            }
            else if (_file == null)
            {
                throw new InvalidOperationException("File is not open.");
            }
            else if (!IsValid)
            {
                throw new InvalidOperationException("Firmware file is invalid.");
            }

            FirmwareSet set = new FirmwareSet();
            set.BootloaderVersionRuleset = (BootloaderVersionRule[])FirmwareSet.BootloaderVersionRuleset.Clone();
            set.FirmwareList = new Firmware[FirmwareSet.FirmwareList.Length];
            for (int i = 0; i < FirmwareSet.FirmwareList.Length; ++i)
            {
                set.FirmwareList[i] = FirmwareSet.FirmwareList[i].LoadIntoMemory();
            }

            return set;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Compares the first six bytes of the file with a fixed signature. A file shorter than six
        /// bytes fails. Seeking to 0 first means the check does not depend on the current position,
        /// and it leaves the stream just past the header, ready for LoadVersion.
        /// </summary>
        private bool HeaderIsValid()
        {
            _file.Seek(0, SeekOrigin.Begin);

            byte[] header = new byte[6];
            int count = _file.Read(header, 0, 6);
            if (count != 6)
            {
                return false;
            }

            byte[] expectedHeader = { 0x53, 0x54, 0x4E, 0x46, 0x57, 0x76 };
            return expectedHeader.SubsetsEqual(header, 0, 6);
        }

        /// <summary>
        /// Reads the two bytes after the header as ASCII text and parses them as an integer. For
        /// example, the characters '0' and '4' give 4. A short read or non-numeric text gives -1.
        /// </summary>
        private int LoadVersion()
        {
            byte[] bytes = new byte[2];
            int count = _file.Read(bytes, 0, 2);
            if (count != 2)
            {
                return -1;
            }

            int version;
            if (!int.TryParse(Encoding.ASCII.GetString(bytes), out version))
            {
                return -1;
            }

            return version;
        }

        /// <summary>
        /// Reads big-endian 16-bit IDs, so bytes 0x12, 0x34 give 0x1234. Version 2 holds exactly
        /// one ID. Later versions put a count byte (0 to 255) before the IDs. End of file or a
        /// short read returns null.
        /// </summary>
        private ushort[] LoadDeviceIDs()
        {
            int idCount;

            // Before version 3 there is a single device ID and no count byte
            if (Version < 3)
            {
                idCount = 1;
            }
            else
            {
                idCount = _file.ReadByte();
                if (idCount < 0)
                {
                    return null;
                }
            }

            byte[] idBytes = new byte[idCount * 2];
            int count = _file.Read(idBytes, 0, idCount * 2);
            if (count != idCount * 2)
            {
                return null;
            }

            ushort[] deviceIDs = new ushort[idCount];
            for (int i = 0; i < idCount; ++i)
            {
                deviceIDs[i] = (ushort)((idBytes[i * 2] << 8) |
                                         idBytes[i * 2 + 1]);
            }

            return deviceIDs;
        }

        /// <summary>
        /// Versions 2 and 3 have no tables. One default rule points at firmware 0, a NormalFirmware
        /// spanning from the current position to the end of the file. Versions 4 and 5 parse the
        /// rule table and then the firmware table, returning null if either fails.
        /// </summary>
        private FirmwareSet LoadFirmwareSet()
        {
            FirmwareSet set = new FirmwareSet();

            if (Version < 4)
            {
                BootloaderVersionRule defaultRule = new BootloaderVersionRule();
                defaultRule.FirmwareIndex = 0;
                set.BootloaderVersionRuleset = new BootloaderVersionRule[1] { defaultRule };
                NormalFirmware firmware = new NormalFirmware(new FirmwareStream(_file, _file.Position, (_file.Length - _file.Position)));
                set.FirmwareList = new Firmware[1] { firmware };
                return set;
            }

            set.BootloaderVersionRuleset = LoadBootloaderVersionRuleset();
            if (set.BootloaderVersionRuleset == null)
            {
                return null;
            }

            set.FirmwareList = LoadFirmwareList();
            if (set.FirmwareList == null)
            {
                return null;
            }

            return set;
        }

        /// <summary>
        /// Each stored rule is five bytes: two version bytes passed to Version16, an operand byte
        /// that must be a defined VersionOperand value, and a firmware index byte. Zero rules,
        /// which every version 5 file has, become one default rule selecting firmware 0.
        /// </summary>
        private BootloaderVersionRule[] LoadBootloaderVersionRuleset()
        {
            // Only version 4 stores a rule count
            int count;
            if (Version == 4)
            {
                count = _file.ReadByte();
                if (count < 0)
                {
                    return null;
                }
            }
            else if (Version == 5)
            {
                count = 0;
            }
            else
            {
                return null;
            }

            if (count == 0)
            {
                BootloaderVersionRule rule = new BootloaderVersionRule();
                rule.FirmwareIndex = 0;
                return new BootloaderVersionRule[1] { rule };
            }
            else
            {
                BootloaderVersionRule[] rules = new BootloaderVersionRule[count];

                for (int i = 0; i < count; ++i)
                {
                    BootloaderVersionRule rule = new BootloaderVersionRule();

                    // Version
                    byte[] versionBytes = new byte[2];
                    int readCount = _file.Read(versionBytes, 0, 2);
                    if (readCount != 2)
                    {
                        return null;
                    }
                    rule.Version = new Version16(versionBytes[0], versionBytes[1]);

                    // Operand
                    int operand = _file.ReadByte();
                    if (operand < 0 ||
                        !Enum.IsDefined(typeof(BootloaderVersionRule.VersionOperand), (byte)operand))
                    {
                        return null;
                    }
                    rule.Operand = (BootloaderVersionRule.VersionOperand)operand;

                    // FirmwareIndex
                    rule.FirmwareIndex = _file.ReadByte();
                    if (rule.FirmwareIndex < 0)
                    {
                        return null;
                    }

                    rules[i] = rule;
                }

                return rules;
            }
        }

        /// <summary>
        /// A zero count byte makes the rest of the file a single NormalFirmware. Otherwise each
        /// entry holds a type byte followed by version-specific fields, all big-endian. An index
        /// byte of 0xFF becomes -1.
        /// </summary>
        private Firmware[] LoadFirmwareList()
        {
            int count = _file.ReadByte();
            if (count < 0)
            {
                return null;
            }

            if (count == 0)
            {
                NormalFirmware firmware = new NormalFirmware(new FirmwareStream(_file, _file.Position, (_file.Length - _file.Position)));
                return new Firmware[1] { firmware };
            }
            else
            {
                Firmware[] firmwareList = new Firmware[count];

                for (int i = 0; i < count; ++i)
                {
                    int totalRead;
                    int offset;
                    int length;
                    int nextFirmwareIndex;
                    int errorFirmwareIndex;

                    // Type
                    int type = _file.ReadByte();
                    if (type < 0 ||
                        !Enum.IsDefined(typeof(FirmwareType), (byte)type))
                    {
                        return null;
                    }

                    // Offset and length
                    byte[] bytes = new byte[4];
                    // Version 4 layout: 3-byte offset, 3-byte length, next index, then error
                    // index.
                    if (Version == 4)
                    {
                        totalRead = _file.Read(bytes, 0, 3);
                        if (totalRead != 3)
                        {
                            return null;
                        }
                        // The offset is an absolute file position. For example, 0x00, 0x01, 0x00
                        // gives 256.
                        offset = (bytes[0] << 16) |
                                  (bytes[1] << 8) |
                                   bytes[2];

                        totalRead = _file.Read(bytes, 0, 3);
                        if (totalRead != 3)
                        {
                            return null;
                        }
                        length = (bytes[0] << 16) |
                                  (bytes[1] << 8) |
                                   bytes[2];

                        // Next firmware index
                        nextFirmwareIndex = _file.ReadByte();
                        if (nextFirmwareIndex < 0)
                        {
                            return null;
                        }
                        if (nextFirmwareIndex == 0xFF)
                        {
                            nextFirmwareIndex = -1;
                        }

                        // Error firmware index
                        errorFirmwareIndex = _file.ReadByte();
                        if (errorFirmwareIndex < 0)
                        {
                            return null;
                        }
                        if (errorFirmwareIndex == 0xFF)
                        {
                            errorFirmwareIndex = -1;
                        }
                    }
                    // Version > 4
                    else if (Version == 5)
                    {
                        // Firmware ID (not used)
                        int firmwareID = _file.ReadByte();
                        if (firmwareID < 0)
                        {
                            return null;
                        }

                        // Next firmware index
                        nextFirmwareIndex = _file.ReadByte();
                        if (nextFirmwareIndex < 0)
                        {
                            return null;
                        }
                        if (nextFirmwareIndex == 0xFF)
                        {
                            nextFirmwareIndex = -1;
                        }

                        // Error firmware index
                        errorFirmwareIndex = _file.ReadByte();
                        if (errorFirmwareIndex < 0)
                        {
                            return null;
                        }
                        if (errorFirmwareIndex == 0xFF)
                        {
                            errorFirmwareIndex = -1;
                        }

                        totalRead = _file.Read(bytes, 0, 4);
                        if (totalRead != 4)
                        {
                            return null;
                        }
                        offset = (bytes[0] << 24) |
                                  (bytes[1] << 16) |
                                  (bytes[2] << 8) |
                                   bytes[3];

                        totalRead = _file.Read(bytes, 0, 4);
                        if (totalRead != 4)
                        {
                            return null;
                        }
                        length = (bytes[0] << 24) |
                                  (bytes[1] << 16) |
                                  (bytes[2] << 8) |
                                   bytes[3];
                    }
                    else
                    {
                        return null;
                    }

                    // The stream only records the offset and length without seeking, so table
                    // parsing continues from the current file position.
                    FirmwareStream stream = new FirmwareStream(_file, offset, length);

                    // The type byte was validated above, so one of these cases always fills slot
                    // i.
                    switch ((FirmwareType)type)
                    {
                        case FirmwareType.Normal:
                        case FirmwareType.NormalIgnoreErrors:
                            NormalFirmware normalFirmware = new NormalFirmware(stream);
                            normalFirmware.NextFirmwareIndex = nextFirmwareIndex;
                            normalFirmware.IgnoreErrors = (FirmwareType)type == FirmwareType.NormalIgnoreErrors;
                            firmwareList[i] = normalFirmware;
                            break;

                        case FirmwareType.Validation:
                            // A validation entry must name both a next and an error firmware. A
                            // 0xFF in either rejects the whole file.
                            if (nextFirmwareIndex < 0 ||
                                errorFirmwareIndex < 0)
                            {
                                return null;
                            }
                            VerificationFirmware verifyFirmware = new VerificationFirmware(stream);
                            verifyFirmware.NextFirmwareIndex = nextFirmwareIndex;
                            verifyFirmware.ErrorFirmwareIndex = errorFirmwareIndex;
                            firmwareList[i] = verifyFirmware;
                            break;
                    }
                }

                return firmwareList;
            }
        }

        /// <summary>
        /// Runs its releases only once per Open. It disposes the file and then the parsed set, and
        /// nulls both so a later Open starts clean.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (_file != null)
                    {
                        _file.Dispose();
                        _file = null;
                    }

                    if (FirmwareSet != null)
                    {
                        FirmwareSet.Dispose();
                        FirmwareSet = null;
                    }
                }

                _disposed = true;
            }
        }
    }
}
