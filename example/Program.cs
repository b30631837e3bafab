/*
 * Feeds command-line records through a metric module and prints the event lines that the run added
 * to the events file. Main copies the config file from the program folder into the plug-in data
 * folder and loads it. It counts the lines the events file already holds, writes each argument as
 * a record and waits for ProcessModuleAsync. ExampleModule turns each line of its processing file
 * into one event holding one key and value.
 */
using System;
using System.IO;
using System.Linq;
using BelreNia.DMCore;
using Evritra.Modern.Plugins.BelreNia.DMCore;
using Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsConfiguration;

namespace Example
{
    /// <summary>
    /// A metric module: each record "key=value" becomes one event.
    /// </summary>
    public class ExampleModule : ModuleBase
    {
        public ExampleModule() : base("ExampleModule")
        {
            intermediateDataFile = Path.Combine(userSetttingsFolder, "ExampleModule.txt");
            processingDataFile = Path.Combine(userSetttingsFolder, "ExampleModule.processing.txt");
        }

        protected override bool ReportActivityData(ref DeviceMetricsData metricsData, CustomSetting customSetting = null)
        {
            // When the rename reports failure, no record is read and false is returned.
            if (!RenameIntermediateDataFile())
            {
                return false;
            }
            foreach (string record in File.ReadAllLines(processingDataFile))
            {
                // Splitting into at most two parts keeps any later '=' in the value, so "a=b=c"
                // gives key "a" and value "b=c".
                string[] pair = record.Split(new[] { '=' }, 2);
                // A record with no '=' becomes the key with an empty value, so "flag" gives key
                // "flag" and value "".
                var data = new System.Collections.Generic.Dictionary<string, string> { { pair[0], pair.Length > 1 ? pair[1] : string.Empty } };
                metricsData.Events.Add(new DeviceMetricsEvent("Software", "Usage", "ExampleModule", data));
            }
            return true;
        }
    }

    public static class Program
    {
        public static void Main(string[] records)
        {
            // The host places the signed config in the plug-in data folder.
            string pluginData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evritra", "ImController", "PluginData", "BelreNia");
            Directory.CreateDirectory(pluginData);
            // Overwrites any earlier copy, and runs before the load below so that the copied file
            // is in place when the config is loaded.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigFileDownloader.XmlFileName), Path.Combine(pluginData, ConfigFileDownloader.XmlFileName), true);
            DeviceMetricsSystemConfigAgent.Instance.LoadDeviceMetricsConfigFile();

            string eventsFile = Path.Combine(pluginData, "Preload", Evritra.QualityStats.EvritraQualityStats.EventsFileName);
            // The line count taken here lets the Skip below print only the lines this run added;
            // with no file the count is 0.
            int sentBefore = File.Exists(eventsFile) ? File.ReadAllLines(eventsFile).Length : 0;

            var module = new ExampleModule();
            foreach (string record in records)
            {
                module.WriteNewRecord(record);
            }
            // Wait blocks Main until processing ends, and a failure comes back wrapped in an
            // AggregateException.
            module.ProcessModuleAsync().Wait();

            string[] sent = File.Exists(eventsFile) ? File.ReadAllLines(eventsFile).Skip(sentBefore).ToArray() : new string[0];
            if (sent.Length == 0)
            {
                Console.WriteLine("Nothing was due: the records wait for the next send.");
            }
            foreach (string line in sent)
            {
                Console.WriteLine(line);
            }
        }
    }
}
