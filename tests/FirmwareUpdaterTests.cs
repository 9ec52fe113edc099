using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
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
        private readonly string _dir;

        public FirmwareUpdaterTests()
        {
            Settings.Default.Reset();
            _dir = Path.Combine(Path.GetTempPath(), "bridavan-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Settings.Default.Reset();
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void Start_ShowsLogComPortsAndSavedSettings()
        {
            Settings.Default.ComPort = "COM7";
            Settings.Default.FwBaudRate = 57600;

            using (FirmwareUpdaterApp app = FirmwareUpdaterApp.Start())
            {
                Assert.Equal("BridaVan", app.Do(() => app.Window.Text));
                Assert.Matches(@"BridaVan v\d+\.\d+\.\d+ started\.", app.Log);
                Assert.Equal(ExpectedPortList(), app.Do(() => app.Get<ComboBox>("_comPort").Items.Cast<string>().ToList()));
                Assert.Equal("COM7", app.Do(() => app.Get<ComboBox>("_comPort").Text));
                Assert.Equal("57600", app.Do(() => app.Get<ComboBox>("_fwBaudRate").Text));
            }
        }

        [Fact]
        public void Browse_ShowsFileAndPicksTcpForWiFiDevice()
        {
            string file = FirmwareUpdaterApp.WriteFirmwareFile(_dir, WiFiDevice, 256);

            using (FirmwareUpdaterApp app = FirmwareUpdaterApp.Start())
            {
                app.Click("fwFileBrowseButton");
                FirmwareUpdaterApp.ChooseFile(app.WaitForDialog("Open CYREZA Bootloader Binary File"), file, "Open");

                app.WaitUntil(() => app.Do(() => app.Get<TextBox>("fwFilePathBox").Text) == file, "the chosen path");
                Assert.Equal(1, app.Do(() => app.Get<ComboBox>("_connectionType").SelectedIndex));
                Assert.False(app.Do(() => app.Get<ComboBox>("_comPort").Enabled));
                Assert.Equal("Firmware file is for TCP Device", app.Do(() => app.Get<Label>("ConnectionString").Text));
            }
        }

        [Fact]
        public void ComPorts_RefreshNormaliseAndRemember()
        {
            using (FirmwareUpdaterApp app = FirmwareUpdaterApp.Start())
            {
                app.Do(() => app.Get<ComboBox>("_comPort").Items.Clear());
                app.Click("_refreshComPortsButton");
                app.WaitUntil(() => app.Do(() => app.Get<ComboBox>("_comPort").Items.Cast<string>().SequenceEqual(ExpectedPortList())),
                    "the refreshed port list");

                app.Do(() =>
                {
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
                Func<bool[]> serialControls = () => app.Do(() => new[] { "_comPort", "_refreshComPortsButton", "_fwBaudRate" }
                    .Select(n => app.Get<Control>(n).Enabled).ToArray());

                app.Do(() => app.Get<ComboBox>("_connectionType").SelectedIndex = 1);
                Assert.Equal(new[] { false, false, false }, serialControls());

                app.Do(() => app.Get<ComboBox>("_connectionType").SelectedIndex = 0);
                Assert.Equal(new[] { true, true, true }, serialControls());
            }
        }

        [Fact]
        public void Settings_DefaultsOkSavesRoundedChunkAndLogLevel()
        {
            Settings.Default.ChunkSize = 512;
            Settings.Default.MaxTxRetries = 5;

            using (FirmwareUpdaterApp app = FirmwareUpdaterApp.Start())
            {
                app.Click("_settingsButton");
                Form dialog = app.WaitForDialog("Settings");
                Func<string, string> text = name => (string)dialog.Invoke(new Func<string>(() => dialog.Controls.Find(name, true)[0].Text));

                Assert.Equal("512", text("_chunkSize"));
                Assert.Equal("5", text("_maxTxRetries"));

                FirmwareUpdaterApp.ClickOn(dialog, "Reset to Defaults");
                app.WaitUntil(() => text("_maxTxRetries") == "2", "the defaults");
                Assert.Equal("1024", text("_chunkSize"));

                dialog.Invoke(new Action(() =>
                {
                    dialog.Controls.Find("_chunkSize", true)[0].Text = "100";
                    dialog.Controls.Find("_logLevel", true)[0].Text = "Debug";
                    dialog.ValidateChildren();
                }));
                FirmwareUpdaterApp.ClickOn(dialog, "OK");
                app.WaitUntil(() => dialog.IsDisposed || !dialog.Visible, "the dialog to close");

                Assert.Equal(112, Settings.Default.ChunkSize);
                Assert.Equal(2, Settings.Default.MaxTxRetries);
                Assert.Equal("Debug", Settings.Default.LogLevel);

                LogManager.GetLogger("SettingsTest").Debug("debug line shown");
                app.WaitUntil(() => app.Log.Contains("debug line shown"), "a Debug line in the log");
            }
        }

        [Fact]
        public void SaveLog_WritesTheLogToTheChosenFile()
        {
            string file = Path.Combine(_dir, "saved.log");

            using (FirmwareUpdaterApp app = FirmwareUpdaterApp.Start())
            {
                app.Click("_saveLogButton");
                FirmwareUpdaterApp.ChooseFile(app.WaitForDialog("Save As"), file, "Save");

                app.WaitUntil(() => File.Exists(file), "the log file");
                app.WaitUntil(() => File.ReadAllText(file) == app.Log, "the whole log in the file");
                Assert.Equal(_dir, Settings.Default.LogFilesDirectory);
            }
        }

        [Fact]
        public void Exit_ClosesTheProgram()
        {
            using (FirmwareUpdaterApp app = FirmwareUpdaterApp.Start())
            {
                app.Click("_exitButton");
                app.WaitForExit();
            }
        }

        private static List<string> ExpectedPortList()
        {
            // Each port once, shorter names first, as the port box lists them.
            return SerialPort.GetPortNames().Distinct()
                .OrderBy(p => p.Length).ThenBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
