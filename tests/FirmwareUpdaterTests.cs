using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using DeviceStandIn;
using Cyreza.FirmwareUpdater.Forms;
using Cyreza.FirmwareUpdater.Properties;
using NLog;
using Xunit;

namespace BridaVan.Tests
{
    /// <summary>
    /// The Windows Forms updater's jobs, each driven through its window as its Main starts it.
    /// </summary>
    [Collection(DeviceTcpPort.Collection)]
    public class FirmwareUpdaterTests : IDisposable
    {
        private const ushort WiFiDevice = 0x1152;   // IxtaVel_MX_WiFi
        /// <summary>
        /// Per-test scratch directory under the temp path; the GUID keeps runs from sharing files,
        /// and Dispose deletes it recursively.
        /// </summary>
        private readonly string _dir;

        public FirmwareUpdaterTests()
        {
            // Settings.Default holds the program's persisted user settings, so they are reset
            // before the app starts; tests that do not set a value then see the defaults
            // (1024-byte chunks, 2 retries).
            Settings.Default.Reset();
            _dir = Path.Combine(Path.GetTempPath(), "bridavan-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // Reset again so values a test saved do not persist into later runs.
            Settings.Default.Reset();
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void Start_ShowsLogComPortsAndSavedSettings()
        {
            // Set before Start so the window must load them from the saved settings; the asserts
            // below expect COM7 in the port box and 57600 in the baud box.
            Settings.Default.ComPort = "COM7";
            Settings.Default.FwBaudRate = 57600;

            using (FirmwareUpdaterApp app = FirmwareUpdaterApp.Start())
            {
                Assert.Equal("BridaVan", app.Do(() => app.Window.Text));
                // The start-up line must carry a three-part version number.
                Assert.Matches(@"BridaVan v\d+\.\d+\.\d+ started\.", app.Log);
                // The window must list the machine's current ports once each, in the order
                // ExpectedPortList builds.
                Assert.Equal(ExpectedPortList(), app.Do(() => app.Get<ComboBox>("_comPort").Items.Cast<string>().ToList()));
                Assert.Equal("COM7", app.Do(() => app.Get<ComboBox>("_comPort").Text));
                Assert.Equal("57600", app.Do(() => app.Get<ComboBox>("_fwBaudRate").Text));
            }
        }

        [Fact]
        public void Browse_ShowsFileAndPicksTcpForWiFiDevice()
        {
            // 256 bytes of image under the WiFi id; this test only browses and never uploads.
            string file = FirmwareUpdaterApp.WriteFirmwareFile(_dir, WiFiDevice, 256);

            using (FirmwareUpdaterApp app = FirmwareUpdaterApp.Start())
            {
                // Choosing the file alone switches the connection type to index 1, the entry that
                // disables the serial controls, as ConnectionType_SerialControlsFollow checks.
                app.ChooseFirmwareFile(file);

                Assert.Equal(1, app.Do(() => app.Get<ComboBox>("_connectionType").SelectedIndex));
                Assert.False(app.Do(() => app.Get<ComboBox>("_comPort").Enabled));
                Assert.Equal("Firmware file is for TCP Device", app.Do(() => app.Get<Label>("ConnectionString").Text));
            }
        }

        [Fact]
        public void Upload_OverTcpToTheDevice()
        {
            // The first 11 bytes of the written file are not part of the image: the device must
            // end up holding exactly the bytes after them.
            string file = FirmwareUpdaterApp.WriteFirmwareFile(_dir, WiFiDevice, 8192);
            byte[] image = File.ReadAllBytes(file).Skip(11).ToArray();

            using (DeviceServer device = StartDevice(WiFiDevice))
            using (FirmwareUpdaterApp app = FirmwareUpdaterApp.Start())
            {
                app.ChooseFirmwareFile(file);
                app.Click("_uploadButton");
                // The status text is the end signal; the log lines and the progress bar are
                // checked only once it shows success.
                app.WaitUntil(() => app.Status == "Firmware update successful", "the upload");

                string log = app.Log;
                // Each stage line, from connecting through the reset, must be present;
                // Assert.Contains checks presence, not order.
                foreach (string line in new[] { "Connecting to device...", "Connection successfull.", "Device: WiFi stand-in",
                    "Firmware upload successful.", "Resetting device...", "Firmware update successful." })
                {
                    Assert.Contains(line, log);
                }
                Assert.Equal(100, app.Do(() => app.Window.ProgressBarValue));
                // Matching the device's stored firmware to the image proves the whole image
                // arrived and nothing else.
                Assert.Equal(image, device.Device.Firmware);
            }
        }

        /// <summary>
        /// The four failure paths of Upload_ErrorsAreReported, each mapped by the InlineData below
        /// to the log line it must produce and the status it must end with, null for NoFile.
        /// </summary>
        public enum UploadError { NoFile, NotAFirmwareFile, FileForAnotherDevice, DeviceNotAnswering }

        [Theory]
        [InlineData(UploadError.NoFile, "No firmware file selected. Browse for firmware file.", null)]
        [InlineData(UploadError.NotAFirmwareFile, "Selected file is not a valid CYREZA bootloader firmware file.", "Firmware update error")]
        [InlineData(UploadError.FileForAnotherDevice, "Selected firmware file is for a different device. Update aborted.", "Error")]
        [InlineData(UploadError.DeviceNotAnswering, "User action required: power-cycle the device", "Connection Error")]
        public void Upload_ErrorsAreReported(UploadError error, string logLine, string status)
        {
            // notes.bin is written only for NotAFirmwareFile; NoFile never chooses a file, and the
            // other cases use a real firmware file, under the WiFi id or, for
            // FileForAnotherDevice, the different id 0x1130.
            string file = Path.Combine(_dir, "notes.bin");
            if (error == UploadError.NotAFirmwareFile)
                File.WriteAllText(file, "not firmware");
            else
                file = FirmwareUpdaterApp.WriteFirmwareFile(_dir, error == UploadError.FileForAnotherDevice ? (ushort)0x1130 : WiFiDevice, 256);

            // A device that takes the connection but never answers.
            TcpListener silent = new TcpListener(IPAddress.Loopback, DeviceTcpPort.Port);
            using (DeviceServer device = error == UploadError.DeviceNotAnswering ? null : StartDevice(WiFiDevice))
            using (FirmwareUpdaterApp app = FirmwareUpdaterApp.Start())
            {
                if (error == UploadError.DeviceNotAnswering)
                    silent.Start();
                try
                {
                    if (error != UploadError.NoFile)
                        app.ChooseFirmwareFile(file);
                    app.Click("_uploadButton");

                    // A dialog titled User Action Required appears for the silent device and is
                    // answered with OK before the test waits for the log line.
                    if (error == UploadError.DeviceNotAnswering)
                        app.ClickOn(app.WaitForDialog("User Action Required"), "OK");

                    app.WaitUntil(() => app.Log.Contains(logLine), "the error in the log");
                    // Status and the re-enabled upload button are polled together, so the test
                    // passes only once the updater has reported the error and given the controls
                    // back.
                    app.WaitUntil(() => app.Status == status && app.Do(() => app.Get<Button>("_uploadButton").Enabled),
                        "the error in the status bar and the controls back");

                    // A failed preparation starts no upload.
                    if (error == UploadError.NotAFirmwareFile)
                    {
                        // Half a second gives an upload started by mistake time to log its connect
                        // line.
                        System.Threading.Thread.Sleep(500);
                        Assert.DoesNotContain("Connecting to device...", app.Log);
                    }
                }
                finally
                {
                    // The finally frees the port even when an assertion fails, before the next
                    // test in the collection binds it.
                    silent.Stop();
                }
            }
        }

        [Fact]
        public void Exit_DuringUploadAsksAndAborts()
        {
            // 64 KiB of image at the default 1024-byte chunk size is about 64 chunks, each answer
            // held 100 ms by SlowAnswers, so the upload lasts several seconds and the Exit click
            // lands mid-upload.
            string file = FirmwareUpdaterApp.WriteFirmwareFile(_dir, WiFiDevice, 64 * 1024);
            BootloaderDevice device = new BootloaderDevice { DeviceId = WiFiDevice };

            // A device that takes 100 ms over each chunk, so the upload lasts a while.
            TcpListener listener = new TcpListener(IPAddress.Loopback, DeviceTcpPort.Port);
            listener.Start();
            // Only one connection is accepted; its stream is wrapped in SlowAnswers and served on
            // the callback's thread.
            listener.BeginAcceptTcpClient(ar =>
            {
                using (TcpClient client = listener.EndAcceptTcpClient(ar))
                    device.Serve(new SlowAnswers(client.GetStream()));
            }, null);

            try
            {
                using (FirmwareUpdaterApp app = FirmwareUpdaterApp.Start())
                {
                    app.ChooseFirmwareFile(file);
                    app.Click("_uploadButton");
                    // Status can be null before the upload starts, hence the ?? guard; StartsWith
                    // allows text after the prefix.
                    app.WaitUntil(() => (app.Status ?? "").StartsWith("Uploading Firmware..."), "the upload to run");

                    app.Click("_exitButton");
                    // Answering Yes aborts the upload but, as the asserts below expect, leaves the
                    // program running.
                    app.ClickOn(app.WaitForDialog("Exit"), "Yes");

                    app.WaitUntil(() => app.Log.Contains("Aborting device update...") && app.Status == "Error" &&
                        app.Do(() => app.Get<Button>("_uploadButton").Enabled), "the upload to end");
                    Assert.Contains("aborted.", app.Log);
                    Assert.False(app.HasExited);
                    // The aborted upload left no firmware on the device.
                    Assert.Null(device.Firmware);

                    // With no upload running, a second Exit closes the program without a dialog to
                    // answer.
                    app.Click("_exitButton");
                    app.WaitForExit();
                }
            }
            finally
            {
                listener.Stop();
                device.Stop();
            }
        }

        [Fact]
        public void ComPorts_RefreshNormaliseAndRemember()
        {
            using (FirmwareUpdaterApp app = FirmwareUpdaterApp.Start())
            {
                // The list is cleared first, so any list seen afterwards can only have come from
                // the refresh button.
                app.Do(() => app.Get<ComboBox>("_comPort").Items.Clear());
                app.Click("_refreshComPortsButton");
                app.WaitUntil(() => app.Do(() => app.Get<ComboBox>("_comPort").Items.Cast<string>().SequenceEqual(ExpectedPortList())),
                    "the refreshed port list");

                app.Do(() =>
                {
                    // A bare number and lowercase text are typed, then ValidateChildren runs the
                    // controls' validation: the port must become COM5 and the baud AUTO, saved as
                    // 0.
                    app.Get<ComboBox>("_comPort").Text = "5";
                    app.Get<ComboBox>("_fwBaudRate").Text = "auto";
                    app.Window.ValidateChildren();
                });

                Assert.Equal("COM5", app.Do(() => app.Get<ComboBox>("_comPort").Text));
                Assert.Equal("COM5", Settings.Default.ComPort);
                Assert.Equal("AUTO", app.Do(() => app.Get<ComboBox>("_fwBaudRate").Text));
                Assert.Equal(0, Settings.Default.FwBaudRate);
            }
        }

        [Fact]
        public void ConnectionType_SerialControlsFollow()
        {
            using (FirmwareUpdaterApp app = FirmwareUpdaterApp.Start())
            {
                // Reads the Enabled state of the three serial-only controls in this fixed order,
                // inside one Do call.
                Func<bool[]> serialControls = () => app.Do(() => new[] { "_comPort", "_refreshComPortsButton", "_fwBaudRate" }
                    .Select(n => app.Get<Control>(n).Enabled).ToArray());

                // Setting SelectedIndex directly, without browsing a file, must also update the
                // serial controls.
                app.Do(() => app.Get<ComboBox>("_connectionType").SelectedIndex = 1);
                Assert.Equal(new[] { false, false, false }, serialControls());

                app.Do(() => app.Get<ComboBox>("_connectionType").SelectedIndex = 0);
                Assert.Equal(new[] { true, true, true }, serialControls());
            }
        }

        [Fact]
        public void Settings_DefaultsOkSavesRoundedChunkAndLogLevel()
        {
            // Non-default values, so the dialog's initial contents and the Reset to Defaults
            // button can both be seen to change.
            Settings.Default.ChunkSize = 512;
            Settings.Default.MaxTxRetries = 5;

            using (FirmwareUpdaterApp app = FirmwareUpdaterApp.Start())
            {
                app.Click("_settingsButton");
                Form dialog = app.WaitForDialog("Settings");
                // Finds a control by name anywhere inside the dialog and reads its text; the
                // lambda reads again on each call, so it can be used in polls.
                Func<string, string> text = name => app.Do(() => dialog.Controls.Find(name, true)[0].Text);

                Assert.Equal("512", text("_chunkSize"));
                Assert.Equal("5", text("_maxTxRetries"));

                app.ClickOn(dialog, "Reset to Defaults");
                // The retries box is polled because the reset may show after the click returns;
                // the chunk box is checked once it has changed.
                app.WaitUntil(() => text("_maxTxRetries") == "2", "the defaults");
                Assert.Equal("1024", text("_chunkSize"));

                app.Do(() =>
                {
                    // 100 is not kept as typed: the test expects 112, the next multiple of 16
                    // above it, to be saved.
                    dialog.Controls.Find("_chunkSize", true)[0].Text = "100";
                    dialog.Controls.Find("_logLevel", true)[0].Text = "Debug";
                    dialog.ValidateChildren();
                });
                app.ClickOn(dialog, "OK");
                app.WaitUntil(() => dialog.IsDisposed || !dialog.Visible, "the dialog to close");

                // MaxTxRetries is 2 because Reset to Defaults replaced the 5 and OK saved that.
                Assert.Equal(112, Settings.Default.ChunkSize);
                Assert.Equal(2, Settings.Default.MaxTxRetries);
                Assert.Equal("Debug", Settings.Default.LogLevel);

                // A Debug line written through NLog from the test process that reaches the
                // window's log shows the new level took effect at once.
                LogManager.GetLogger("SettingsTest").Debug("debug line shown");
                app.WaitUntil(() => app.Log.Contains("debug line shown"), "a Debug line in the log");
            }
        }

        [Fact]
        public void Settings_ClearedFieldKeepsItsValueOnOk()
        {
            Settings.Default.ChunkSize = 512;

            using (FirmwareUpdaterApp app = FirmwareUpdaterApp.Start())
            {
                app.Click("_settingsButton");
                Form dialog = app.WaitForDialog("Settings");

                app.Do(() =>
                {
                    // The cleared chunk field must leave the saved 512 untouched, while the
                    // retries field beside it is still saved on OK.
                    dialog.Controls.Find("_chunkSize", true)[0].Text = "";
                    dialog.Controls.Find("_maxTxRetries", true)[0].Text = "7";
                });
                app.ClickOn(dialog, "OK");
                app.WaitUntil(() => dialog.IsDisposed || !dialog.Visible, "the dialog to close");

                Assert.Equal(512, Settings.Default.ChunkSize);
                Assert.Equal(7, Settings.Default.MaxTxRetries);
            }
        }

        [Fact]
        public void SaveLog_WritesTheLogToTheChosenFile()
        {
            string file = Path.Combine(_dir, "saved.log");

            using (FirmwareUpdaterApp app = FirmwareUpdaterApp.Start())
            {
                app.Click("_saveLogButton");
                // ChooseFile fills the dialog titled Save As with the path and presses Save.
                app.ChooseFile(app.WaitForDialog("Save As"), file, "Save");

                app.WaitUntil(() => File.Exists(file), "the log file");
                // Polled, because the file can appear before the whole log has been written to it.
                app.WaitUntil(() => File.ReadAllText(file) == app.Log, "the whole log in the file");
                // The folder of the chosen file is remembered in the settings.
                Assert.Equal(_dir, Settings.Default.LogFilesDirectory);
            }
        }

        [Fact]
        public void Exit_ClosesTheProgram()
        {
            using (FirmwareUpdaterApp app = FirmwareUpdaterApp.Start())
            {
                // With nothing running, Exit closes the program and WaitForExit returns once it
                // has gone.
                app.Click("_exitButton");
                app.WaitForExit();
            }
        }

        private static DeviceServer StartDevice(ushort deviceId)
        {
            DeviceServer server = new DeviceServer(
                new BootloaderDevice { DeviceId = deviceId, DeviceName = "WiFi stand-in" }, IPAddress.Loopback, DeviceTcpPort.Port);
            server.Start();
            return server;
        }

        /// <summary>A link on which the device's answer to each chunk (ACK of SendChunk) comes after 100 ms.</summary>
        private sealed class SlowAnswers : Stream
        {
            private readonly Stream _link;

            public SlowAnswers(Stream link) { _link = link; }

            /// <summary>
            /// Reads pass straight through; only the device's outgoing answers are slowed.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) { return _link.Read(buffer, offset, count); }

            public override void Write(byte[] buffer, int offset, int count)
            {
                // Only writes longer than two bytes are checked. Byte 2 is the first payload byte
                // after the frame's two leading bytes, and the device writes one whole frame per
                // Write, so only the SendChunk acknowledgement, with 0x40 set, is delayed.
                if (count > 2 && buffer[offset + 2] == (0x40 | (byte)ZenraTo.Command.SendChunk))
                    System.Threading.Thread.Sleep(100);
                _link.Write(buffer, offset, count);
            }

            public override void Flush() { _link.Flush(); }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            /// <summary>
            /// Disposing the wrapper also disposes the TCP stream under it.
            /// </summary>
            protected override void Dispose(bool disposing) { if (disposing) _link.Dispose(); base.Dispose(disposing); }
        }

        private static List<string> ExpectedPortList()
        {
            // Each port once, shorter names first, as the port box lists them.
            return SerialPort.GetPortNames().Distinct()
                .OrderBy(p => p.Length).ThenBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
