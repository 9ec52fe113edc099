using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Cyreza.EllaNor;
using Xunit;
using ZenraTo;
using ZenraTo.DeviceResetters;
using ZenraTo.Firmware;

namespace BridaVan.Tests
{
    /// <summary>The blocking ZenraTo API over a stream to the device stand-in, in-process.</summary>
    public class ZenraToTests
    {
        /// <summary>
        /// Builds one rule for FirmwareFiles.Version4 from a bootloader major and minor, an
        /// operator character and an image index.
        /// </summary>
        private static byte[] Rule(byte major, byte minor, char operand, byte image)
        {
            return new byte[] { major, minor, (byte)operand, image };
        }

        /// <summary>Uploads the file's set and returns the progress values seen (all of them once 100 came).</summary>
        private static List<int> Upload(StandInRig rig, string path, int chunkSize)
        {
            var progress = new List<int>();
            var done = new ManualResetEvent(false);
            // Progress events come from the thread pool, so the list is locked on each add and on
            // the final copy.
            rig.Zenra.ProgressUpdate += (sender, e) =>
            {
                lock (progress)
                {
                    progress.Add(e.ProgressPercent);
                }
                if (e.ProgressPercent >= 100)
                {
                    done.Set();
                }
            };
            // The file is disposed once UploadFirmware returns; if the upload throws, Run rethrows
            // here and the caller gets the exception before any wait for progress.
            using (var file = new FirmwareFile(path))
            {
                file.Open();
                StandInRig.Run(() => rig.Zenra.UploadFirmware(file.FirmwareSet, chunkSize));
            }
            // Waits up to 5 s for the 100 event, then 50 ms more so events raised around it are
            // collected too; a copy is returned so later events cannot change it.
            done.WaitOne(5000);
            Thread.Sleep(50);
            lock (progress)
            {
                return progress.ToList();
            }
        }

        [Fact]
        public void ConnectReadsDeviceInfo()
        {
            using (var rig = new StandInRig())
            {
                StandInRig.Run(() => rig.Zenra.Connect(rig.Host, DeviceResetter.GetDeviceResetter(rig.Device.DeviceId, 38400)));

                DeviceInfo info = rig.Zenra.GetDeviceInfo();
                Assert.True(rig.Zenra.IsConnected);
                Assert.Equal(new Version16(2, 16), info.BootloaderVersion.Value);
                Assert.Equal(DeviceID.IxtaVel_SX, info.ID.Value);
                Assert.Equal("DeviceStandIn", info.DeviceName.Value);
                Assert.Equal("SI000001", info.SerialNumber.Value);
                Assert.True(info.ValidFirmwarePresent.IsValid);
                Assert.False(info.ValidFirmwarePresent.Value);
            }
        }

        [Fact]
        public void DeviceThatNeverAnswersEndsInStreamException()
        {
            PipeEnd host, nobody;
            PipeEnd.Create(out host, out nobody);
            using (var zenra = new ZenraTo.ZenraTo())
            {
                // The other pipe end is never read or answered, so Connect, even with a resetter
                // to try, must give up with a StreamException within Run's 20-second limit and
                // leave the link disconnected.
                Assert.Throws<StreamException>(() => StandInRig.Run(() => zenra.Connect(host, new Cyreza11xxResetter(38400))));
                Assert.False(zenra.IsConnected);
            }
        }

        [Fact]
        public void UploadSingleImage()
        {
            // 300 bytes in 64-byte chunks: four full chunks and one of 44.
            byte[] image = FirmwareFiles.Image(300, 0x20);
            using (var rig = new StandInRig())
            {
                rig.Connect();

                List<int> progress = Upload(rig, FirmwareFiles.Version3(rig.Device.DeviceId, image), 64);

                Assert.Equal(100, progress.Max());
                Assert.Equal(image, rig.Device.Firmware);
                // The flag is read again after the upload and now reports valid firmware.
                Assert.True(rig.Zenra.GetDeviceInfo().ValidFirmwarePresent.Value);
            }
        }

        [Fact]
        public void UploadChainedSetPickedByBootloaderRule()
        {
            byte[][] images = { FirmwareFiles.Image(100, 1), FirmwareFiles.Image(150, 2), FirmwareFiles.Image(250, 3) };
            using (var rig = new StandInRig())
            {
                rig.Connect();
                // Next indices { -1, 2, -1 } chain image 1 to image 2 and end there, so image 0 is
                // never uploaded.
                string path = FirmwareFiles.Version4(rig.Device.DeviceId,
                    new[] { Rule(2, 0, '<', 0), Rule(2, 0, '+', 1) }, images, new[] { -1, 2, -1 });

                List<int> progress = Upload(rig, path, -1);

                // Image 1 (picked for bootloader 2.16) then image 2, each over the whole chain's length.
                Assert.Equal(2, rig.Answered.Count(c => c == Command.StartUpload));
                // The device ends up holding the last image of the chain.
                Assert.Equal(images[2], rig.Device.Firmware);
                Assert.Equal(100, progress.Max());
                Assert.All(progress, p => Assert.InRange(p, 0, 100));
                Assert.True(rig.Zenra.GetDeviceInfo().ValidFirmwarePresent.Value);
            }
        }

        [Fact]
        public void SetWithoutRuleForTheBootloaderIsRefused()
        {
            using (var rig = new StandInRig())
            {
                rig.Connect();
                string path = FirmwareFiles.Version4(rig.Device.DeviceId, new[] { Rule(1, 0, '=', 0) },
                    new[] { FirmwareFiles.Image(50, 1) }, new[] { -1 });

                var ex = Assert.Throws<OperationErrorException>(() => Upload(rig, path, -1));

                Assert.Equal(OperationErrorCode.UnsupportedBootloader, ex.ErrorCode);
                Assert.DoesNotContain(Command.StartUpload, rig.Answered);
            }
        }

        [Fact]
        public void DisconnectResetsDevice()
        {
            using (var rig = new StandInRig())
            {
                rig.Connect();

                StandInRig.Run(() => rig.Zenra.Disconnect());

                // Disconnect's last exchange with the device is a Reset, and the host reports
                // itself disconnected afterwards.
                Assert.Equal(Command.Reset, rig.Answered.Last());
                Assert.False(rig.Zenra.IsConnected);
            }
        }

        [Fact]
        public void EraseLeavesNoFirmware()
        {
            using (var rig = new StandInRig())
            {
                rig.Connect();
                // Firmware is uploaded first so the erase has something to remove.
                Upload(rig, FirmwareFiles.Version3(rig.Device.DeviceId, FirmwareFiles.Image(40, 1)), -1);

                StandInRig.Run(() => rig.Zenra.EraseFirmware());

                Assert.Null(rig.Device.Firmware);
                // ValidFirmwarePresent is still read (IsValid) after the erase and now reports no
                // firmware.
                Assert.True(rig.Zenra.GetDeviceInfo().ValidFirmwarePresent.IsValid);
                Assert.False(rig.Zenra.GetDeviceInfo().ValidFirmwarePresent.Value);
            }
        }

        [Fact]
        public void GetFeaturesReportsTheDeviceFeatures()
        {
            using (var rig = new StandInRig())
            {
                // Set before Connect; of the 16 expected flags only index 3 is true.
                rig.Device.Features[3] = true;
                rig.Connect();

                var success = rig.RunForSuccess<GetFeaturesSuccessEventArgs>(() => rig.Zenra.GetFeatures());

                Assert.Equal(Enumerable.Range(0, 16).Select(i => i == 3), success.Features);
            }
        }

        [Fact]
        public void RefusedFeatureKeyReachesCallerWithDeviceCode()
        {
            using (var rig = new StandInRig())
            {
                rig.Connect();

                var ex = Assert.Throws<OperationErrorException>(() => StandInRig.Run(() => rig.Zenra.EnableFeature(new Int128(new byte[16]))));

                Assert.Equal(ErrorCode.Authentication, ex.ErrorCode);
                Assert.True(rig.Zenra.IsConnected);
            }
        }

        [Fact]
        public void VersionHistoryIsReadAcrossPages()
        {
            using (var rig = new StandInRig())
            {
                // 30 resets: more entries than one request (24) asks for.
                var raw = new PacketStream(rig.Host);
                // Raw Reset packets go out before Connect, and each answer is read off at once so
                // none is left for Connect to take as its own.
                for (int i = 0; i < 30; i++)
                {
                    raw.SendPacket(new DeviceCommand(Command.Reset).ToByteArray());
                    raw.GetPacket();
                }
                rig.Connect();

                var success = rig.RunForSuccess<GetVersionHistorySuccessEventArgs>(() => rig.Zenra.GetVersionHistory());

                // All 30 entries arrive in one success event, so the library fetched more than one
                // page; each must be a bootloader-firmware entry.
                Assert.Equal(30, success.VersionHistory.Length);
                Assert.All(success.VersionHistory, entry => Assert.True(entry.IsBootloaderFw));
            }
        }

        [Fact]
        public void UpdateDeviceInfoReadsOnlyFlaggedItems()
        {
            using (var rig = new StandInRig())
            {
                rig.Connect();
                // Changed on the device after Connect, so the host's info keeps the old values
                // until they are read again.
                rig.Device.DeviceName = "Renamed";
                rig.Device.SerialNumber = "SI000002";
                DeviceInfo flags = rig.Zenra.GetDeviceInfo();
                // Only DeviceName is flagged, and the flags take effect through
                // SetDeviceInfoUpdateFlags.
                flags.SetAllToUpdate(false);
                flags.DeviceName.ToUpdate = true;
                rig.Zenra.SetDeviceInfoUpdateFlags(flags);
                // Baseline, so only the commands answered during UpdateDeviceInfo are compared.
                int answered = rig.Answered.Count;

                StandInRig.Run(() => rig.Zenra.UpdateDeviceInfo());

                DeviceInfo info = rig.Zenra.GetDeviceInfo();
                Assert.Equal("Renamed", info.DeviceName.Value);
                // The serial number was not flagged, so the host still shows SI000001 though the
                // device now holds SI000002.
                Assert.Equal("SI000001", info.SerialNumber.Value);
                Assert.Equal(new[] { Command.GetDeviceName }, rig.Answered.Skip(answered).ToArray());
            }
        }

        [Fact]
        public void AbortStopsRunningUpload()
        {
            using (var rig = new StandInRig())
            {
                rig.Connect();
                // Each answer is held 20 ms; 2000 bytes in 16-byte chunks is 125 chunks, at least
                // 2.5 s, so the abort lands mid-upload.
                rig.Fault = packet =>
                {
                    Thread.Sleep(20);
                    return packet;
                };
                Exception thrown = null;
                // The upload runs on its own thread, and Record.Exception keeps what it throws for
                // the asserts below.
                var upload = new Thread(() =>
                {
                    thrown = Record.Exception(() => Upload(rig, FirmwareFiles.Version3(rig.Device.DeviceId, FirmwareFiles.Image(2000, 1)), 16));
                });
                upload.Start();

                // Aborts only once the device has answered a SendChunk, so the upload is under
                // way; the lock is the one the rig takes when adding.
                Assert.True(SpinWait.SpinUntil(() => { lock (rig.Answered) return rig.Answered.Contains(Command.SendChunk); }, 5000));
                rig.Zenra.AbortCurrentOperation();

                Assert.True(upload.Join(5000));
                Assert.IsType<OperationErrorException>(thrown);
                Assert.False(rig.Zenra.IsActive);
                // The aborted upload left no firmware.
                Assert.Null(rig.Device.Firmware);

                // The answer to the chunk in flight comes after the abort: the next request does not take it.
                StandInRig.Run(() => rig.Zenra.UpdateDeviceInfo());
                Assert.True(rig.Zenra.IsConnected);
            }
        }

        [Theory]
        [InlineData(false, 16)]
        [InlineData(true, 16)]
        [InlineData(false, 0)]
        public void BootloaderInitializesDevice(bool alreadyInitialized, byte bootloaderMinor)
        {
            using (var rig = new StandInRig())
            using (var bootloader = new Bootloader())
            {
                rig.Device.IsInitialized = alreadyInitialized;
                // Bootloaders before 2.1 have no ports config.
                rig.Device.BootloaderVersion = new Version16(2, bootloaderMinor);
                var ended = new AutoResetEvent(false);
                DeviceOperationErrorEventArgs error = null;
                // Bootloader reports through events: Connect returns at once and the
                // AutoResetEvent is set when it ends. The first wait consumes that signal, so the
                // same event then waits for InitializeDevice.
                bootloader.OperationSuccess += (sender, e) => ended.Set();
                bootloader.OperationError += (sender, e) => { error = e; ended.Set(); };
                // The same 500 ms allowance for the connect answer that the rig gives ZenraTo.
                bootloader.MinRxTimeoutOnConnect = 500;
                bootloader.Connect(rig.Host, null);
                Assert.True(ended.WaitOne(5000));
                // PortsConfig is given only for minor version 1 and up; the 2.0 case sends none.
                var init = new DeviceInitializer(rig.Device.BootloaderVersion)
                {
                    ID = 0x1131, HwRevision = new Version16(1, 2), InitDateTime = new DeviceDateTime(new DateTime(2024, 5, 6)),
                    DeviceName = "Initialized", SerialNumber = "SN42", PortsConfig = bootloaderMinor >= 1 ? new PortsConfig(null) : null,
                    AesKey = new Int128(new byte[16]), AesIv = new Int128(new byte[16]),
                };
                init.GenerateRandomKeys();

                bootloader.InitializeDevice(init);

                Assert.True(ended.WaitOne(5000));
                // error stays null on success because only the error handler sets it.
                if (alreadyInitialized)
                {
                    Assert.Equal(OperationErrorType.Operation, error.ErrorType);
                    Assert.Contains(ErrorCode.DeviceAlreadyInitialized.ToString(), error.Message);
                    // The already-initialized device kept its name.
                    Assert.Equal("DeviceStandIn", rig.Device.DeviceName);
                }
                else
                {
                    Assert.Null(error);
                    Assert.True(bootloader.GetDeviceInfo().IsInitialized.Value);
                    Assert.Equal("Initialized", bootloader.GetDeviceInfo().DeviceName.Value);
                    Assert.Equal("SN42", rig.Device.SerialNumber);
                }
            }
        }

        // Rules the jobs rest on.

        [Theory]
        [InlineData(0xA0, OperationErrorCode.DeviceIDMismatch)]
        [InlineData(0xA1, OperationErrorCode.UnsupportedRevision)]
        [InlineData(0xA2, OperationErrorCode.UnsupportedHardware)]
        [InlineData(0xA3, OperationErrorCode.UnsupportedBootloader)]
        public void DeviceCheckNackReachesErrorCode(byte deviceCode, ErrorCode expected)
        {
            using (var rig = new StandInRig())
            {
                rig.Connect();
                // Replaces the StartUpload answer with its 0x80-flagged form carrying the device
                // code under test, so each code must reach the matching error code.
                rig.Fault = packet => (packet[0] & 0x3F) == (byte)Command.StartUpload
                    ? new byte[] { 0x80 | (byte)Command.StartUpload, 1, deviceCode } : packet;

                var ex = Assert.Throws<OperationErrorException>(() =>
                    Upload(rig, FirmwareFiles.Version3(rig.Device.DeviceId, FirmwareFiles.Image(40, 1)), -1));

                Assert.Equal(expected, ex.ErrorCode);
            }
        }

        [Fact]
        public void ChunkAcknowledgedUnderAnotherNumberFailsUpload()
        {
            using (var rig = new StandInRig())
            {
                rig.Connect();
                // Changes byte 3 of a SendChunk answer whose byte 1 is 2; the test expects a
                // Sequence error after only one SendChunk answer.
                rig.Fault = packet =>
                {
                    if ((packet[0] & 0x3F) == (byte)Command.SendChunk && packet[1] == 2)
                    {
                        packet[3]++;
                    }
                    return packet;
                };

                var ex = Assert.Throws<OperationErrorException>(() =>
                    Upload(rig, FirmwareFiles.Version3(rig.Device.DeviceId, FirmwareFiles.Image(100, 1)), 16));

                Assert.Equal(ErrorCode.Sequence, ex.ErrorCode);
                Assert.Equal(1, rig.Answered.Count(c => c == Command.SendChunk));
            }
        }

        /// <summary>The device answers Connect twice, as it does to a resent Connect: the second answer is dropped.</summary>
        [Fact]
        public void RepeatedAnswerDoesNotFailTheNextStage()
        {
            using (var rig = new StandInRig())
            {
                bool repeated = false;
                // repeated is set before Answer because Answer's frame passes through the rig's
                // Tamper, and so through Fault, again; the duplicate goes out ahead of the
                // original.
                rig.Fault = packet =>
                {
                    if (!repeated && (packet[0] & 0x3F) == (byte)Command.Connect)
                    {
                        repeated = true;
                        rig.Answer(packet);
                    }
                    return packet;
                };

                rig.Connect();

                // A valid serial number after Connect shows the later stage read its own answer,
                // not the duplicate.
                Assert.True(rig.Zenra.GetDeviceInfo().SerialNumber.IsValid);
            }
        }

        /// <summary>The second image's stream was closed under the set: its stage cannot start, and the blocked caller gets the error.</summary>
        [Fact]
        public void ChainedStageThatCannotStartEndsTheRequest()
        {
            using (var rig = new StandInRig())
            {
                rig.Connect();
                // Disposed only after the set is built, so the first stage can run and the chained
                // second cannot.
                var closed = new MemoryStream(FirmwareFiles.Image(40, 2));
                var set = new FirmwareSet
                {
                    BootloaderVersionRuleset = new[] { new BootloaderVersionRule { FirmwareIndex = 0 } },
                    FirmwareList = new Firmware[]
                    {
                        new NormalFirmware(new FirmwareStream(new MemoryStream(FirmwareFiles.Image(40, 1)))) { NextFirmwareIndex = 1 },
                        new NormalFirmware(new FirmwareStream(closed)),
                    },
                };
                closed.Dispose();

                Assert.Throws<OperationErrorException>(() => StandInRig.Run(() => rig.Zenra.UploadFirmware(set)));
                // The failure leaves no operation active.
                Assert.False(rig.Zenra.IsActive);
            }
        }

        /// <summary>The first GetVersion answer is lost, refused as corrupt (CRC NACK) or garbled: the link recovers.</summary>
        [Theory]
        [InlineData("lost")]
        [InlineData("crc nack")]
        [InlineData("garbled")]
        public void DisturbedAnswerIsRecovered(string fault)
        {
            using (var rig = new StandInRig())
            {
                bool done = false;
                // done limits the disturbance to the first GetVersion answer; later ones pass
                // through unchanged.
                rig.Fault = packet =>
                {
                    if (done || (packet[0] & 0x3F) != (byte)Command.GetVersion)
                    {
                        return packet;
                    }
                    done = true;
                    // null drops the frame, the three-byte form is a CRC NACK, and the last keeps
                    // only the first three bytes.
                    return fault == "lost" ? null : fault == "crc nack" ? new byte[] { 0x80, 1, (byte)ErrorCode.Crc } : packet.Take(3).ToArray();
                };

                rig.Connect();

                // The retried GetVersion returns the true 2.16, and Connect went on to read the
                // serial number.
                Assert.Equal(new Version16(2, 16), rig.Zenra.GetDeviceInfo().BootloaderVersion.Value);
                Assert.True(rig.Zenra.GetDeviceInfo().SerialNumber.IsValid);
            }
        }
    }
}
