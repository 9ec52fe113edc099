using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Cyreza.FirmwareUpdater.Forms;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;

namespace BridaVan.Tests
{
    /// <summary>
    /// Runs the Windows Forms updater as a user starts it (its Main, on a thread of its own) and
    /// drives its window from the test thread: every look at or change of a control goes through
    /// the window's Invoke, and clicks are posted, so a modal box the click opens never blocks the
    /// test. Every wait has a timeout.
    /// </summary>
    internal sealed class FirmwareUpdaterApp : IDisposable
    {
        public const int Timeout = 20000;

        private readonly Thread _thread;
        private Exception _mainException;

        public MainWnd Window { get; private set; }

        private FirmwareUpdaterApp()
        {
            _thread = new Thread(() =>
            {
                try
                {
                    AppDomain.CurrentDomain.ExecuteAssemblyByName("BridaVan.FirmwareUpdater");
                }
                catch (Exception ex)
                {
                    _mainException = ex;
                }
            });
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.IsBackground = true;
        }

        public static FirmwareUpdaterApp Start()
        {
            FirmwareUpdaterApp app = new FirmwareUpdaterApp();
            app._thread.Start();

            try
            {
                app.WaitUntil(() => app._mainException != null || FindMainWindow() != null, "the window to open");
                Assert.Null(app._mainException);
                app.Window = FindMainWindow();
                app.WaitUntil(() => app.Log.Contains(" started."), "the start line in the log");

                // The device stand-in runs in this process; its own log stays out of the window's.
                LogManager.Configuration.LoggingRules.Insert(0,
                    new LoggingRule("DeviceStandIn.*", LogLevel.Trace, new NullTarget()) { Final = true });
                LogManager.ReconfigExistingLoggers();
            }
            catch
            {
                app.Dispose();
                throw;
            }
            return app;
        }

        public bool HasExited { get { return !_thread.IsAlive; } }

        public string Log { get { return Do(() => Get<RichTextBox>("logTextBox").Text); } }

        public string Status { get { return Do(() => Window.StatusString); } }

        public T Get<T>(string name) where T : Control
        {
            return (T)Window.Controls.Find(name, true).Single();
        }

        public void Do(Action action)
        {
            Window.Invoke(action);
        }

        public TResult Do<TResult>(Func<TResult> func)
        {
            return (TResult)Window.Invoke(func);
        }

        /// <summary>Clicks a button of the window without waiting for what the click does.</summary>
        public void Click(string buttonName)
        {
            Window.BeginInvoke(new Action(() => Get<Button>(buttonName).PerformClick()));
        }

        /// <summary>Waits for another open window (a dialog or message box) whose title matches.</summary>
        public Form WaitForDialog(string title)
        {
            Form dialog = null;
            WaitUntil(() => (dialog = Do(() => Application.OpenForms.Cast<Form>()
                .FirstOrDefault(f => f != Window && f.Visible && f.IsHandleCreated && f.Text == title))) != null,
                "the '" + title + "' window (open: " + string.Join(", ", Do(() => Application.OpenForms.Cast<Form>()
                    .Select(f => f.GetType().Name + " '" + f.Text + "' " + f.Visible).ToArray())) + ")");
            return dialog;
        }

        /// <summary>Finds a control of a dialog (dialogs run on the window's thread).</summary>
        public T Find<T>(Form form, Func<T, bool> match) where T : Control
        {
            return Do(() => All(form).OfType<T>().Single(match));
        }

        /// <summary>Clicks the button with the given text on a dialog.</summary>
        public void ClickOn(Form form, string buttonText)
        {
            Button button = Find<Button>(form, b => b.Text.Replace("&", "") == buttonText);
            Window.BeginInvoke(new Action(() => button.PerformClick()));
        }

        /// <summary>Types a file name into a file dialog and confirms it.</summary>
        public void ChooseFile(Form fileDialog, string path, string buttonText)
        {
            Do(() =>
            {
                // The file name box is the editable one beside the "File name:" label.
                ComboBox name = All(fileDialog).OfType<ComboBox>()
                    .Single(c => c.DropDownStyle == ComboBoxStyle.DropDown && c.GetType() == typeof(ComboBox));
                name.Text = path;
            });
            ClickOn(fileDialog, buttonText);
        }

        /// <summary>Chooses a firmware file with Browse, as a user does.</summary>
        public void ChooseFirmwareFile(string path)
        {
            Click("fwFileBrowseButton");
            ChooseFile(WaitForDialog("Open CYREZA Bootloader Binary File"), path, "Open");
            WaitUntil(() => Do(() => Get<TextBox>("fwFilePathBox").Text) == path, "the chosen path");
        }

        public void WaitUntil(Func<bool> condition, string what)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (Window != null)
                {
                    string error = Do(() => Application.OpenForms.Cast<Form>()
                        .Where(f => f is ThreadExceptionDialog).Select(f => f.Text).FirstOrDefault());
                    Assert.True(error == null, "The program reported an unhandled exception: " + error);
                }
                Assert.True(watch.ElapsedMilliseconds < Timeout, "Timed out waiting for " + what +
                    (Window != null ? ". Log:" + Environment.NewLine + Log : ""));
                Thread.Sleep(50);
            }
        }

        public void WaitForExit()
        {
            Assert.True(_thread.Join(Timeout), "The program did not end.");
            Assert.Null(_mainException);
        }

        public void Dispose()
        {
            MainWnd window = Window ?? FindMainWindow();
            if (!HasExited && window != null && !window.IsDisposed)
            {
                try
                {
                    // Close any dialog first, then the window, for a reason that asks nothing.
                    window.Invoke(new Action(() =>
                    {
                        foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != window).ToList())
                            f.Close();
                        Application.Exit();
                    }));
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }
            _thread.Join(Timeout);
        }

        private static MainWnd FindMainWindow()
        {
            // Read on the test thread before the window exists; the list only grows here.
            try
            {
                return Application.OpenForms.OfType<MainWnd>().FirstOrDefault(w => w.IsHandleCreated);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        private static System.Collections.Generic.IEnumerable<Control> All(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control child in All(c))
                    yield return child;
            }
        }

        /// <summary>Writes a firmware file (format version 3: one device ID, one image).</summary>
        public static string WriteFirmwareFile(string dir, ushort deviceId, int imageSize)
        {
            string path = Path.Combine(dir, string.Format("fw-{0:X4}-{1}.bin", deviceId, imageSize));
            byte[] image = new byte[imageSize];
            new Random(deviceId).NextBytes(image);
            using (FileStream f = File.Create(path))
            {
                byte[] header = { 0x53, 0x54, 0x4E, 0x46, 0x57, 0x76, (byte)'0', (byte)'3', 1,
                    (byte)(deviceId >> 8), (byte)deviceId };
                f.Write(header, 0, header.Length);
                f.Write(image, 0, image.Length);
            }
            return path;
        }
    }
}
