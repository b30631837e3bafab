/*
 * Runs the config downloader and the real-time event engine against a local MetricsServer on a
 * free loopback port. The download test takes one signed config through a failed store, a first
 * download, not-modified, a broken signature and an unreachable server, tracking the date passed
 * by ref. The real-time tests point registry URLs at the same port. They check device
 * registration, caching while the server is down, resending after it returns, and how the engine's
 * named mutexes gate a flush. Each test deletes its registry key in finally, so later tests start
 * without the test URLs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using BelreNia.DMCore.RealTimeEventModule;
using BelreNia.DMCore.Utilities;
using Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsConfiguration;
using Evritra.Modern.Plugins.BelreNia.DMCore.ErrorReporting;
using Evritra.Servers;
using Xunit;

namespace DMCore.Tests
{
    [Collection("DMCore")]
    public class ServerTests
    {
        /// <summary>
        /// Binding port 0 lets the OS pick a free port, which is released at once so the server can
        /// bind it.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void ConfigDownloadKeepsOnlyTrustedNewFiles()
        {
            string served = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "served")).FullName;
            string target = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "downloaded")).FullName;
            string servedFile = Path.Combine(served, ConfigFileDownloader.XmlFileName);
            string storedFile = Path.Combine(target, ConfigFileDownloader.XmlFileName);
            // The served config carries DebugLevel 2 and a fixed write time; that time is what
            // lastModified must later hold.
            TestEnvironment.Sign(TestEnvironment.ConfigXml("DebugLevel=2")).Save(servedFile);
            File.SetLastWriteTimeUtc(servedFile, new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc));
            // A config under another version name; the single-file assert below shows that a
            // successful download leaves only the new file.
            File.WriteAllText(Path.Combine(target, "ldiconfig-2.7.xml"), "old");
            var downloader = new ConfigFileDownloader(new ErrorReportingAgent("ServerTests"));
            int port = FreePort();

            using (var server = new MetricsServer(port, served, RealTimeEventEngine.Sha512_Salt))
            {
                server.Start();
                string url = server.BaseUrl + ConfigFileDownloader.XmlFileName;
                DateTime lastModified = DateTime.MinValue;
                // A trusted file that cannot be stored keeps the date, so the next request downloads it.
                Assert.Equal(DownloadConfigFileResult.Failed, downloader.DownloadFile(url, Path.Combine(servedFile, "folder"), ConfigFileDownloader.XmlFileName, ref lastModified));
                Assert.Equal(DateTime.MinValue, lastModified);
                // The second call stores the file and sets lastModified to the served write time,
                // compared in UTC because the returned value may be local.
                Assert.Equal(DownloadConfigFileResult.Success, downloader.DownloadFile(url, target, ConfigFileDownloader.XmlFileName, ref lastModified));
                Assert.Equal(new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc), lastModified.ToUniversalTime());
                Assert.Equal(File.ReadAllText(servedFile), File.ReadAllText(storedFile));
                Assert.Equal(new[] { storedFile }, Directory.GetFiles(target));

                // With lastModified equal to the served date, an unchanged file gives NotModified
                // and stores nothing.
                Assert.Equal(DownloadConfigFileResult.NotModified, downloader.DownloadFile(url, target, ConfigFileDownloader.XmlFileName, ref lastModified));

                var tampered = new XmlDocument { PreserveWhitespace = true };
                tampered.Load(servedFile);
                // Changing a setting's text after signing no longer matches the enveloped
                // signature.
                tampered.SelectSingleNode("//Setting").InnerText = "0";
                tampered.Save(servedFile);
                // A later write time makes the server send the changed file instead of answering
                // not-modified.
                File.SetLastWriteTimeUtc(servedFile, new DateTime(2026, 3, 5, 0, 0, 0, DateTimeKind.Utc));
                DateTime previous = lastModified;
                // The Untrusted result leaves both lastModified and the stored file, which still
                // holds DebugLevel 2, unchanged.
                Assert.Equal(DownloadConfigFileResult.Untrusted, downloader.DownloadFile(url, target, ConfigFileDownloader.XmlFileName, ref lastModified));
                Assert.Equal(previous, lastModified);
                Assert.Contains(">2<", File.ReadAllText(storedFile));
                // A file the live server does not have gives Failed rather than
                // ServerCannotBeFound.
                Assert.Equal(DownloadConfigFileResult.Failed, downloader.DownloadFile(server.BaseUrl + "missing.xml", target, ConfigFileDownloader.XmlFileName, ref lastModified, true));
            }

            DateTime none = DateTime.MinValue;
            // Once the server is disposed, nothing listens on the port, which gives
            // ServerCannotBeFound; a malformed URL gives Failed instead.
            Assert.Equal(DownloadConfigFileResult.ServerCannotBeFound, downloader.DownloadFile("http://127.0.0.1:" + port + "/" + ConfigFileDownloader.XmlFileName, target, ConfigFileDownloader.XmlFileName, ref none));
            Assert.Equal(DownloadConfigFileResult.Failed, downloader.DownloadFile("not a url", target, ConfigFileDownloader.XmlFileName, ref none));
        }

        /// <summary>
        /// Points the real-time engine's report and registration URLs at a free port, with no
        /// credential stored.
        /// </summary>
        private static int UseRealTimeServer()
        {
            // Both URLs use one port, so a single MetricsServer answers both registration and
            // reports.
            int port = FreePort();
            const string belreNiaKey = @"SOFTWARE\Evritra\BelreNia";
            RegistryEx.HKLM.X64.Set(belreNiaKey, "TestUrl", "http://127.0.0.1:" + port + "/upe/data/producer/realtime/realtime/report");
            RegistryEx.HKLM.X64.Set(belreNiaKey, "RegisterDeviceUrlTest", "http://127.0.0.1:" + port + "/upe/auth/registerDevice");
            // With an empty credential, the first report must register the device, as the
            // RegistrationCount assert in the next test shows.
            CredentialMethods.PutCredential("");
            return port;
        }

        [Fact]
        public void RealTimeEventsRegisterReportCacheAndResend()
        {
            int port = UseRealTimeServer();
            var manager = RealTimeEventEngineManager.GetInstance();
            string cacheFile = Path.Combine(TestEnvironment.PluginData, "RealTimeStatsData", "repo2_unsent.txt");
            var server = new MetricsServer(port, TestEnvironment.Root, RealTimeEventEngine.Sha512_Salt);
            try
            {
                server.Start();
                // The first report registers once and stores a credential whose second
                // comma-separated part is 128 characters long.
                Assert.True(manager.CallReportEventWaited("name", new Dictionary<string, string> { { "mode", "tablet" } }));
                Assert.Equal(1, server.RegistrationCount);
                Assert.Equal(128, CredentialMethods.GetCredential().Split(',')[1].Length);
                ReportedEvent sent = server.Events.Single();
                Assert.Equal("name", sent.Name);
                Assert.Equal("tablet", sent.Data["mode"]);

                server.Stop();
                // With the server stopped, the report fails and the event is appended to the
                // unsent cache file.
                Assert.False(manager.CallReportEventWaited("offline", new Dictionary<string, string> { { "mode", "laptop" } }));
                Assert.Contains("offline", File.ReadAllText(cacheFile));

                server.Start();
                // ResetData resends the cached event and deletes the cache file.
                Assert.True(manager.ResetData());
                Assert.Equal("offline", server.Events.Last().Name);
                Assert.False(File.Exists(cacheFile));
                server.Stop();

                // A server that does not know this device refuses the report.
                server = new MetricsServer(port, TestEnvironment.Root, RealTimeEventEngine.Sha512_Salt);
                // A fresh server has no registrations, so it refuses the first report and the
                // stored credential changes; the next report registers again and succeeds.
                server.Start();
                Assert.False(manager.CallReportEventWaited("refused", null));
                Assert.Empty(server.Events);
                Assert.NotEqual(128, CredentialMethods.GetCredential().Split(',')[1].Length);
                Assert.True(manager.CallReportEventWaited("again", null));
                Assert.Equal(1, server.RegistrationCount);
                Assert.Equal("again", server.Events.Last().Name);
            }
            finally
            {
                // Runs after a failed assert too, so the port is freed and the test URLs are
                // removed before other tests.
                server.Stop();
                RegistryEx.HKLM.X64.DeleteSubKeyTree(@"SOFTWARE\Evritra", "BelreNia");
            }
        }

        [Fact]
        public void EngineKeepsItsOwnLocksAndTheEventsAKilledFlushDidNotSend()
        {
            int port = UseRealTimeServer();
            var engine = new RealTimeEventEngine("EngineTests", "1.0", "id");
            // An engine of another app must not take over this one's locks.
            new RealTimeEventEngine("OtherApp", "1.0", "id");
            string cacheFile = Path.Combine(TestEnvironment.PluginData, "RealTimeStatsData", "repo2_unsent.txt");
            // Mutex names end in the app name, so the OtherApp engine holds different mutexes from
            // EngineTests.
            string cacheLock = "D51CCBA3-3047-4EC3-BE3C-BFAFB740E342-EngineTests";
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            var server = new MetricsServer(port, TestEnvironment.Root, RealTimeEventEngine.Sha512_Salt);
            try
            {
                server.Start();
                // The Thai culture uses a Buddhist-era calendar, so the event time must be
                // formatted independently of culture for it to start with today's Gregorian date.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("th-TH");
                Assert.Equal(ReportEventStatus.SuccessfullySent, engine.ReportEventWaited("first", null));
                Thread.CurrentThread.CurrentCulture = culture;
                Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T", server.Events.Single().Time);

                server.Stop();
                // Eleven events are cached while offline. The interrupted flush sends one (2 in
                // all, 10 lines left), and the final flush sends the other 10 (12 in all).
                for (int i = 0; i < 11; i++)
                {
                    Assert.Equal(ReportEventStatus.Cached, engine.ReportEventWaited("cached" + i, null));
                }
                server.Start();
                // Another holder of this app's transmit lock stops the flush.
                Thread holder;
                // While another thread holds the transmit mutex for 300 ms, FlushCache returns
                // false without sending.
                Assert.True(TestEnvironment.Hold("8B5EE2B9-2F53-4D33-A963-3C79290B1E20-EngineTests", 300, out holder));
                Assert.False(engine.FlushCache());
                holder.Join();

                // The flush waits for the cache lock, sends one event, and is killed in its pause.
                engine.Cancel();
                var watch = System.Diagnostics.Stopwatch.StartNew();
                Assert.True(TestEnvironment.Hold(cacheLock, 300, out holder));
                Assert.False(engine.FlushCache());
                // The flush waited for the 300 ms cache-lock hold; 250 leaves slack for timer
                // resolution.
                Assert.True(watch.ElapsedMilliseconds >= 250);
                Assert.Equal(2, server.Events.Count);
                // Eleven cached events minus the one sent leaves 10 lines in the cache file.
                Assert.Equal(10, File.ReadAllLines(cacheFile).Length);
                // Taking the cache mutex at once shows that the cancelled flush released it.
                Assert.True(TestEnvironment.Hold(cacheLock, 0, out holder));

                // With no cancel pending, the flush sends the remaining 10 events and deletes the
                // cache file.
                Assert.True(engine.FlushCache());
                Assert.Equal(12, server.Events.Count);
                Assert.False(File.Exists(cacheFile));
            }
            finally
            {
                // Restores the culture even if an assert failed while Thai was set.
                Thread.CurrentThread.CurrentCulture = culture;
                server.Stop();
                RegistryEx.HKLM.X64.DeleteSubKeyTree(@"SOFTWARE\Evritra", "BelreNia");
            }
        }
    }
}
