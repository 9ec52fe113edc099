using System;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace BridaVan.Services
{
    /// <summary>
    /// Routes NLog to the log window: every logger, the library's included, at the level saved in
    /// the LogLevel setting and above.
    /// </summary>
    class CyrezaLogger
    {
        private const string LogLayout = @"${processtime:format=mm\:ss.fff}: ${message}";

        /// <summary>
        /// Replaces the NLog configuration so that each rendered line goes to writeLine, which may
        /// be called from any thread. Returns the logger of the main window.
        /// </summary>
        public Logger SetupLogger(Action<string> writeLine)
        {
            LogLevel minLevel = LogLevel.FromString(Properties.Settings.Default.LogLevel);

            var config = new LoggingConfiguration();
            var target = new LogWindowTarget(writeLine) { Name = "LogWindow", Layout = LogLayout };
            config.AddTarget(target);
            config.AddRule(minLevel, LogLevel.Fatal, target);
            LogManager.Configuration = config;

            return LogManager.GetLogger("BridaVan");
        }

        /// <summary>
        /// An NLog target that hands each rendered line to a delegate.
        /// </summary>
        private class LogWindowTarget : TargetWithLayout
        {
            private readonly Action<string> _writeLine;

            public LogWindowTarget(Action<string> writeLine)
            {
                _writeLine = writeLine;
            }

            protected override void Write(LogEventInfo logEvent)
            {
                _writeLine(Layout.Render(logEvent));
            }
        }
    }
}
