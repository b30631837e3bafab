/*
 * Sends debug events tagged with a module name, filtered by a debug level read once from the
 * device metrics configuration. Each LogDebug overload compares the requested level with the
 * configured one. If the level is allowed, it builds a two-entry detail dictionary and passes it
 * to the event agent. Any failure is swallowed, so logging never throws into the caller.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using BelreNia.DMCore.LUDP;
using BelreNia.DMCore.Utilities;
using Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsConfiguration;

namespace Evritra.Modern.Plugins.BelreNia.DMCore.DebugLogging
{
    /// <summary>
    /// Debug logging agent.
    /// </summary>
    public sealed class DebugLoggingAgent
    {
        private readonly string _moduleName = null;
        private const string DebugModule = "DebugModule";
        private const string DebugValue = "DebugValue";
        private const string eventNameDebug = "Debug";
        private const string Category = "Software";
        private const string SubCategory = "Status";
        /// <summary>
        /// -1 means the configured level has not been read yet. Any value from 0 up is cached for
        /// the lifetime of this instance.
        /// </summary>
        private int _level = -1;

        /// <summary>
        /// Indicates the level of debug logging.
        /// </summary>
        public enum Level
        {
            /// <summary>
            /// A message is sent when the configured level is at least this value. A configured 2
            /// sends both levels, 1 sends only Low, and 0 sends nothing.
            /// </summary>
            Low = 1,
            High = 2
        }

        /// <summary>
        /// Initializes a new instance of the DebugLoggingAgent class.
        /// </summary>
        /// <param name="moduleName">Name of the module.</param>
        public DebugLoggingAgent(string moduleName)
        {
            // A null, empty or whitespace-only name is rejected, so every event carries a module
            // name.
            if (string.IsNullOrWhiteSpace(moduleName))
            {
                throw new ArgumentException("Invalid arguments");
            }

            _moduleName = moduleName;
        }

        /// <summary>
        /// Gets the debug level.
        /// </summary>
        /// <value>The debug level.</value>
        private int DebugLevel
        {
            get
            {
                if (_level < 0)
                {
                    // Assigning 0 first means that if reading the configuration throws, 0 stays
                    // cached and the lookup is not tried again on later calls.
                    _level = 0;
                    _level = DeviceMetricsSystemConfigAgent.Instance.GetDebugReportingLevel();
                }
                return _level;
            }
        }

        /// <summary>
        /// Logs the debug.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <param name="code">The code.</param>
        public void LogDebug(Level level, int code)
        {
            try
            {
                // For example, with a configured level of 1, a High (2) request fails this test
                // and nothing is sent.
                if (DebugLevel >= (int)level)
                {
                    Dictionary<string, string> eventDetail = new Dictionary<string, string>();
                    eventDetail.Add(DebugModule, _moduleName);
                    // The numeric code is sent as its decimal text, in the same field the string
                    // overload uses for the message.
                    eventDetail.Add(DebugValue, code.ToString());
                    LUDPEventAgent.GetInstance().LogEventWaited(eventNameDebug, eventDetail, Category, SubCategory, Evritra.QualityStats.EventPriority.Normal);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs the debug.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <param name="message">The message.</param>
        public void LogDebug(Level level, string message)
        {
            try
            {
                if (DebugLevel >= (int)level)
                {
                    Dictionary<string, string> eventDetail = new Dictionary<string, string>();
                    eventDetail.Add(DebugModule, _moduleName);
                    eventDetail.Add(DebugValue, message);
                    LUDPEventAgent.GetInstance().LogEventWaited(eventNameDebug, eventDetail, Category, SubCategory, Evritra.QualityStats.EventPriority.Normal);
                }
            }
            catch
            {
            }
        }
    }
}
