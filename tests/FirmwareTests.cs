/*
 * Builds small firmware files byte by byte in the temp folder and checks how FirmwareFile reads
 * them: format versions 3, 4 and 5, the header check, an unsupported version, rules that pick an
 * image by bootloader version, chaining through NextFirmwareIndex, and a set copied to memory that
 * outlives the file. FirmwareFiles lays out the bytes, and ReadAll reads an image back so it can
 * be compared with what was written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Cyreza.EllaNor;
using Xunit;
using ZenraTo.Firmware;

namespace BridaVan.Tests
{
    /// <summary>Writes small firmware (.bin) files in the layout FirmwareFile reads.</summary>
    public static class FirmwareFiles
    {
        /// <summary>
        /// Six ASCII bytes open every file; the format version follows as two ASCII digits.
        /// </summary>
        public static readonly byte[] Header = Encoding.ASCII.GetBytes("STNFWv");

        public static string Write(params byte[][] parts)
        {
            // A new Guid per call keeps files from different tests apart; nothing here deletes
            // them.
            string path = Path.Combine(Path.GetTempPath(), "fw-" + Guid.NewGuid().ToString("N") + ".bin");
            // Parts are joined in the order given, with nothing between them.
            File.WriteAllBytes(path, parts.SelectMany(p => p).ToArray());
            return path;
        }

        public static byte[] Image(int length, byte seed)
        {
            // Bytes run seed, seed+1 and so on, wrapping past 255; Image(40, 0x10) gives 0x10
            // through 0x37.
            return Enumerable.Range(0, length).Select(i => (byte)(seed + i)).ToArray();
        }

        /// <summary>Version 3: header, "03", device ID count and IDs, then one image.</summary>
        public static string Version3(ushort deviceId, byte[] image)
        {
            // After "03" come a device ID count of 1 and the ID high byte first (0x1130 gives
            // 0x11, 0x30); the image follows with no length field.
            return Write(Header, Encoding.ASCII.GetBytes("03"), new byte[] { 1, (byte)(deviceId >> 8), (byte)deviceId }, image);
        }

        /// <summary>
        /// Version 4: rules (version, operand, image index) then images (type, 3-byte offset and length,
        /// next and error index); image data follows the table.
        /// </summary>
        public static string Version4(ushort deviceId, byte[][] rules, byte[][] images, int[] next)
        {
            var table = new List<byte>(Header);
            table.AddRange(Encoding.ASCII.GetBytes("04"));
            // Same device ID section as version 3, then the rule count; each rule array is copied
            // as given.
            table.AddRange(new byte[] { 1, (byte)(deviceId >> 8), (byte)deviceId, (byte)rules.Length });
            foreach (byte[] rule in rules) table.AddRange(rule);
            table.Add((byte)images.Length);
            // Image data starts after the whole table, 9 bytes per entry. With two 4-byte rules
            // and two images: 6 + 2 + 4 + 8 + 1 = 21, plus 18 gives 39, so the 16-byte image 0
            // sits at 39 and image 1 at 55.
            int offset = table.Count + images.Length * 9;
            for (int i = 0; i < images.Length; i++)
            {
                // Offset and length are 3 bytes each, high byte first, so they must stay below
                // 0x1000000; a negative next index is written as 0xFF, and the error index is
                // always 0xFF.
                table.AddRange(new byte[] { 0x00, (byte)(offset >> 16), (byte)(offset >> 8), (byte)offset,
                    (byte)(images[i].Length >> 16), (byte)(images[i].Length >> 8), (byte)images[i].Length,
                    (byte)(next[i] < 0 ? 0xFF : next[i]), 0xFF });
                // Offsets accumulate, so the images lie back to back in table order.
                offset += images[i].Length;
            }
            return Write(table.ToArray(), images.SelectMany(x => x).ToArray());
        }

        public static byte[] ReadAll(FirmwareStream stream)
        {
            var bytes = new byte[stream.Length];
            // Rewinds first, so a stream that was already read is read again from its start.
            stream.Position = 0;
            int read = stream.Read(bytes, 0, bytes.Length);
            // The result holds only the bytes that the single Read call returned.
            return bytes.Take(read).ToArray();
        }
    }

    public class FirmwareTests
    {
        [Fact]
        public void Version3FileHoldsOneImageForEveryBootloader()
        {
            byte[] image = FirmwareFiles.Image(40, 0x10);
            string path = FirmwareFiles.Version3(0x1130, image);
            // Another reader holds the file open: it is still read.
            using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var file = new FirmwareFile(path))
            {
                file.Open();

                Assert.True(file.IsValid);
                Assert.Equal(3, file.Version);
                Assert.Equal(new ushort[] { 0x1130 }, file.DeviceIDs);
                // A version 3 file has no rules, so bootloader 1.7 still gets the one image.
                Firmware firmware = file.FirmwareSet.GetFirmware(new Version16(1, 7));
                Assert.Equal(image, FirmwareFiles.ReadAll(firmware.FirmwareStream));
                // -1 means no image is chained after this one.
                Assert.Equal(-1, firmware.NextFirmwareIndex);
            }
        }

        [Fact]
        public void Version4FileChoosesImageByRuleAndChainsTheNext()
        {
            byte[] loader = FirmwareFiles.Image(16, 0x00), app = FirmwareFiles.Image(32, 0x80);
            // Bootloaders below 2.0 get image 0 (which chains to image 1); 2.0 and later get image 1.
            string path = FirmwareFiles.Version4(0x1100,
                new[] { new byte[] { 2, 0, (byte)'<', 0 }, new byte[] { 2, 0, (byte)'+', 1 } },
                new[] { loader, app }, new[] { 1, -1 });
            using (var file = new FirmwareFile(path))
            {
                file.Open();

                Assert.True(file.IsValid);
                // 1.9 is below 2.0, so the '<' rule picks image 0.
                Firmware old = file.FirmwareSet.GetFirmware(new Version16(1, 9));
                Assert.Equal(loader, FirmwareFiles.ReadAll(old.FirmwareStream));
                // old.NextFirmwareIndex is 1, from next[0] in the table.
                Assert.Equal(app, FirmwareFiles.ReadAll(file.FirmwareSet.GetFirmware(old.NextFirmwareIndex).FirmwareStream));
                Assert.Equal(app, FirmwareFiles.ReadAll(file.FirmwareSet.GetFirmware(new Version16(2, 16)).FirmwareStream));
                // 48 is 16 + 32: the loader plus the app image it chains to.
                Assert.Equal(48, file.FirmwareSet.GetMaxRemainingFirmwareLength(old));
            }
        }

        [Fact]
        public void Version5FileReadsItsImageTableAndSurvivesClose()
        {
            byte[] image = FirmwareFiles.Image(20, 0x40);
            // Version 5 image entry: type, firmware ID, next, error, 4-byte offset, 4-byte length.
            int offset = 6 + 2 + 3 + 1 + 12;
            string path = FirmwareFiles.Write(FirmwareFiles.Header, Encoding.ASCII.GetBytes("05"), new byte[] { 1, 0x12, 0x00 },
                new byte[] { 1, 0x00, 0x07, 0xFF, 0xFF, 0, 0, 0, (byte)offset, 0, 0, 0, (byte)image.Length }, image);
            FirmwareSet set;
            using (var file = new FirmwareFile(path))
            {
                file.Open();
                Assert.True(file.IsValid);
                // The set is taken before the file is disposed and is read only after the using
                // block ends.
                set = file.GetMemoryFirmwareSet();
            }

            Assert.Equal(image, FirmwareFiles.ReadAll(set.GetFirmware(new Version16(2, 3)).FirmwareStream));
        }

        [Theory]
        [InlineData("STNFWx03", false)]  // wrong header: not a firmware file
        [InlineData("STNFWv09", true)]   // a firmware file of an unsupported version
        public void UnreadableFilesAreNotValid(string start, bool isFirmwareFile)
        {
            // The same bytes follow both starts, so only the header or the version digits differ.
            string path = FirmwareFiles.Write(Encoding.ASCII.GetBytes(start), new byte[] { 1, 0x11, 0x00, 1, 2, 3 });
            using (var file = new FirmwareFile(path))
            {
                file.Open();

                // IsFirmwareFile tells a matching header apart from a supported version; either
                // way there is no valid file and no firmware set.
                Assert.Equal(isFirmwareFile, file.IsFirmwareFile);
                Assert.False(file.IsValid);
                Assert.Null(file.FirmwareSet);
            }
        }

        [Fact]
        public void NoRuleForTheBootloaderVersionGivesNoFirmware()
        {
            // A single rule: exactly bootloader 1.5 gets image 0.
            string path = FirmwareFiles.Version4(0x1100, new[] { new byte[] { 1, 5, (byte)'=', 0 } },
                new[] { FirmwareFiles.Image(8, 1) }, new[] { -1 });
            using (var file = new FirmwareFile(path))
            {
                file.Open();

                Assert.NotNull(file.FirmwareSet.GetFirmware(new Version16(1, 5)));
                // 1.6 matches no rule, so no firmware is chosen.
                Assert.Null(file.FirmwareSet.GetFirmware(new Version16(1, 6)));
            }
        }

        [Theory]
        [InlineData(BootloaderVersionRule.VersionOperand.Lt, false, false, true)]
        [InlineData(BootloaderVersionRule.VersionOperand.LtEq, false, true, true)]
        [InlineData(BootloaderVersionRule.VersionOperand.Eq, false, true, false)]
        [InlineData(BootloaderVersionRule.VersionOperand.GtEq, true, true, false)]
        [InlineData(BootloaderVersionRule.VersionOperand.Gt, true, false, false)]
        public void RuleOperandsCompareWithTheRuleVersion(BootloaderVersionRule.VersionOperand operand, bool above, bool equal, bool below)
        {
            var rule = new BootloaderVersionRule { Version = new Version16(2, 1), Operand = operand };

            // Each row gives the expected Matches result for a version above, equal to and below
            // the rule's 2.1; 1.255 is below 2.1 only when the major part is compared before the
            // minor.
            Assert.Equal(new[] { above, equal, below },
                new[] { rule.Matches(new Version16(2, 2)), rule.Matches(new Version16(2, 1)), rule.Matches(new Version16(1, 255)) });
        }
    }
}
