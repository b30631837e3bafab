// Stand-in for the QualityStats telemetry SDK (Evritra.QualityStats), which is not available here.
// Instead of uploading, it appends each event as one JSON line to QualityStatsEvents.txt in
// cacheFolder\cacheSubFolder, so the events a caller sent can be read back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Evritra.QualityStats
{
    public enum EventPriority
    {
        NORMAL,
        Normal = NORMAL,
        EventPriority_Critical
    }

    public enum LogEventStatus
    {
        OK
    }

    public sealed class EvritraQualityStats
    {
        public const string EventsFileName = "QualityStatsEvents.txt";
        private static readonly object fileLock = new object();
        private readonly string _eventsFile;

        public EvritraQualityStats(string appName, string appVersion, string cacheFolder, string appKey, string cacheSubFolder, bool debug)
        {
            string folder = Path.Combine(cacheFolder, cacheSubFolder ?? string.Empty);
            Directory.CreateDirectory(folder);
            _eventsFile = Path.Combine(folder, EventsFileName);
        }

        public LogEventStatus LogEventWaited(string name, Dictionary<string, string> data, string category, string subCategory, EventPriority priority)
        {
            var record = new QualityStatsEvent
            {
                Name = name,
                Category = category,
                SubCategory = subCategory,
                Priority = priority.ToString(),
                Data = data
            };
            var serializer = new DataContractJsonSerializer(typeof(QualityStatsEvent), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, record);
                lock (fileLock)
                {
                    File.AppendAllText(_eventsFile, Encoding.UTF8.GetString(stream.ToArray()) + Environment.NewLine);
                }
            }
            return LogEventStatus.OK;
        }
    }

    /// <summary>
    /// One line of QualityStatsEvents.txt.
    /// </summary>
    [DataContract]
    public sealed class QualityStatsEvent
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "category")]
        public string Category { get; set; }

        [DataMember(Name = "subCategory")]
        public string SubCategory { get; set; }

        [DataMember(Name = "priority")]
        public string Priority { get; set; }

        [DataMember(Name = "data")]
        public Dictionary<string, string> Data { get; set; }
    }
}

namespace Evritra.QualityStats.CoreTypes
{
    public static class StringExtensions
    {
        /// <summary>
        /// String.Contains with a comparison, which net48 lacks.
        /// </summary>
        public static bool Contains(this string text, string value, StringComparison comparison)
        {
            return text.IndexOf(value, comparison) >= 0;
        }
    }
}
