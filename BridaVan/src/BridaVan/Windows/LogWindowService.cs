using System;
using System.IO;
using System.Windows.Controls;
using BridaVan.Services;

namespace BridaVan.Windows
{
    /// <summary>
    /// The log kept in the main window's log text box.
    /// </summary>
    public class LogWindowService : IDataLoggerService
    {
        public TextBox Log { get; private set; }

        public LogWindowService(TextBox log)
        {
            Log = log;
        }

        public void Add(string line)
        {
            Log.AppendText(line + Environment.NewLine);
            Log.ScrollToEnd();
        }

        public void ClearLog()
        {
            Log.Clear();
        }

        public void SaveLog(Stream stream)
        {
            // Encoding.UTF8 puts a byte order mark ahead of the text on an empty stream; the last
            // argument leaves the caller's stream open afterwards.
            using (var writer = new StreamWriter(stream, System.Text.Encoding.UTF8, 1024, true))
            {
                writer.Write(Log.Text);
            }
        }
    }
}
