using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
using Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsConfiguration;
using Evritra.QualityStats;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DMCore.Tests
{
    /// <summary>
    /// Every test shares the library's process-wide singletons and files, so all run in this one
    /// collection. Its fixture points the user folders and Mono's registry at a scratch folder
    /// before the library first reads them.
    /// </summary>
    [CollectionDefinition("DMCore")]
    public sealed class DMCoreCollection : ICollectionFixture<TestEnvironment>
    {
    }

    public sealed class TestEnvironment : IDisposable
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "dmcore-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id);

        public TestEnvironment()
        {
            Directory.CreateDirectory(Path.Combine(Root, "home"));
            Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Directory.CreateDirectory(PluginData);
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }

        public static string PluginData
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evritra", "ImController", "PluginData", "BelreNia"); }
        }

        public static string ConfigFile
        {
            get { return Path.Combine(PluginData, "ldiconfig-2.8.xml"); }
        }

        /// <summary>
        /// The config with the given Key=Value settings and a custom setting for SampleModule.
        /// </summary>
        public static string ConfigXml(params string[] settings)
        {
            return "<DeviceMetricsConfig><SettingList>"
                + string.Concat(settings.Select(s => s.Split('=')).Select(s => "<Setting Key=\"" + s[0] + "\">" + s[1] + "</Setting>"))
                + "</SettingList><CustomSettingList>"
                + "<CustomSetting name=\"SampleModule\" enabled=\"true\" CXPsendFrequency=\"1 day\" CXPcollectFrequency=\"12 hours\">"
                + "<CustomItemList><CustomItem name=\"SampleItem\">true</CustomItem><CustomItem name=\"OffItem\">false</CustomItem></CustomItemList>"
                + "<CustomParamList><CustomParam name=\"ReportEventCounts\">true</CustomParam></CustomParamList>"
                + "</CustomSetting></CustomSettingList></DeviceMetricsConfig>";
        }

        /// <summary>
        /// Signs the document as the config server does: an enveloped XML-DSig signature whose
        /// KeyInfo carries the RSA key.
        /// </summary>
        public static XmlDocument Sign(string xml)
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(xml);
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                var signedXml = new SignedXml(document) { SigningKey = rsa };
                var reference = new Reference("");
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                signedXml.AddReference(reference);
                signedXml.KeyInfo = new KeyInfo();
                signedXml.KeyInfo.AddClause(new RSAKeyValue(rsa));
                signedXml.ComputeSignature();
                document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));
            }
            return document;
        }

        /// <summary>
        /// Places a signed config with these settings and has the config agent load it.
        /// </summary>
        public static void UseConfig(params string[] settings)
        {
            Sign(ConfigXml(settings)).Save(ConfigFile);
            DeviceMetricsSystemConfigAgent.Instance.LoadDeviceMetricsConfigFile();
        }

        /// <summary>
        /// Reads JSON whose dictionaries are plain objects.
        /// </summary>
        public static T ReadJson<T>(string json)
        {
            var serializer = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            return (T)serializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(json)));
        }

        /// <summary>
        /// Takes the named mutex on another thread and keeps it for the given time; false when it
        /// could not be taken within a second.
        /// </summary>
        public static bool Hold(string mutexName, int milliseconds, out Thread holder)
        {
            bool taken = false;
            var ready = new ManualResetEventSlim();
            holder = new Thread(() =>
            {
                var mutex = new Mutex(false, mutexName);
                taken = mutex.WaitOne(1000);
                ready.Set();
                if (taken)
                {
                    Thread.Sleep(milliseconds);
                    mutex.ReleaseMutex();
                }
            });
            holder.Start();
            ready.Wait();
            return taken;
        }

        public static string QualityStatsFile
        {
            get { return Path.Combine(PluginData, "Preload", EvritraQualityStats.EventsFileName); }
        }

        /// <summary>
        /// The events the QualityStats stand-in recorded; the file is emptied.
        /// </summary>
        public static List<QualityStatsEvent> TakeQualityStatsEvents()
        {
            var events = new List<QualityStatsEvent>();
            if (File.Exists(QualityStatsFile))
            {
                events.AddRange(File.ReadAllLines(QualityStatsFile).Where(l => l.Length > 0).Select(ReadJson<QualityStatsEvent>));
                File.Delete(QualityStatsFile);
            }
            return events;
        }
    }
}
