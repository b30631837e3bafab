// Stand-in for the host's logging service (Evritra.Modern.Utilities.Services.Logging), which is
// not available here. It writes one line per call through System.Diagnostics.Trace.
using System;
using System.Diagnostics;

namespace Evritra.Modern.Utilities.Services.Logging
{
    public static class Logger
    {
        public enum LogSeverity
        {
            Info,
            Information,
            INFO,
            Debug,
            Error,
            ERROR,
            Exception,
            Critical
        }

        /// <summary>
        /// Writes "time [severity] message"; the message is formatted only when args are given.
        /// A bad format string or a failing listener never reaches the caller.
        /// </summary>
        public static void Log(LogSeverity severity, string message, params object[] args)
        {
            try
            {
                string text = message;
                if (args != null && args.Length > 0)
                {
                    try
                    {
                        text = string.Format(message, args);
                    }
                    catch (FormatException)
                    {
                        text = message + " " + string.Join(", ", args);
                    }
                }
                Trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + severity + "] " + text);
            }
            catch
            {
            }
        }
    }
}
