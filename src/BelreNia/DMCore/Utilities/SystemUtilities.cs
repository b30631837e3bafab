using System;
using Evritra.Modern.Plugins.BelreNia.DMCore.DebugLogging;
using Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsConfiguration;
using Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsSettings;
using Evritra.Modern.Utilities.Services.Logging;

namespace BelreNia.DMCore.Utilities
{
    /// <summary>
    /// Method tracing and the send and collect schedules of custom settings.
    /// </summary>
    public static class SystemUtilities
    {
        /// <summary>
        /// Used when a frequency text cannot be read; the same as the config agent's own default.
        /// </summary>
        private static readonly TimeSpan DefaultFrequency = TimeSpan.FromDays(1);

        public static void LogMethodEntry(DebugLoggingAgent debugLoggingAgent, string methodName)
        {
            LogMethod(debugLoggingAgent, "Entered " + methodName);
        }

        public static void LogMethodExit(DebugLoggingAgent debugLoggingAgent, string methodName)
        {
            LogMethod(debugLoggingAgent, "Exited " + methodName);
        }

        private static void LogMethod(DebugLoggingAgent debugLoggingAgent, string text)
        {
            Logger.Log(Logger.LogSeverity.Info, text);
            debugLoggingAgent?.LogDebug(DebugLoggingAgent.Level.High, text);
        }

        /// <summary>
        /// True once the setting's CXP send frequency has passed since its last transmit date.
        /// </summary>
        public static bool IsNextTimeToSend(DeviceMetricsSettingsAgent settingsAgent, DeviceMetricsSystemConfigAgent configAgent, CustomSetting setting)
        {
            return DateTime.Now - settingsAgent.GetLastTransmitDate(setting.Name) >= ParseFrequency(configAgent.GetCXPSendFrequency(setting));
        }

        /// <summary>
        /// True once the setting's CXP collect frequency has passed since its last collect date.
        /// </summary>
        public static bool IsNextTimeToCollect(DeviceMetricsSettingsAgent settingsAgent, DeviceMetricsSystemConfigAgent configAgent, CustomSetting setting)
        {
            return DateTime.Now - settingsAgent.GetLastCollectDate(setting.Name) >= ParseFrequency(configAgent.GetCXPCollectFrequency(setting));
        }

        /// <summary>
        /// Reads texts such as "1 day", "12 hours", "30 minutes" or "2 weeks".
        /// </summary>
        private static TimeSpan ParseFrequency(string frequency)
        {
            string[] parts = (frequency ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int count;
            if (parts.Length != 2 || !int.TryParse(parts[0], out count) || count < 0)
            {
                return DefaultFrequency;
            }
            switch (parts[1].ToLowerInvariant().TrimEnd('s'))
            {
                case "minute":
                    return TimeSpan.FromMinutes(count);
                case "hour":
                    return TimeSpan.FromHours(count);
                case "day":
                    return TimeSpan.FromDays(count);
                case "week":
                    return TimeSpan.FromDays(7 * count);
                default:
                    return DefaultFrequency;
            }
        }
    }
}
