/*
 * Holds one process-wide DMCoreProcessor, created by a static field initializer, that builds the
 * shared agents and folder paths the modules read. The constructor creates the debug-logging and
 * error-reporting agents first, because the settings, system-information and app-usage agents each
 * take the error-reporting agent as an argument. All properties are read-only getters, and only
 * EventForm is built later, on its first read.
 */
using Evritra.Modern.Plugins.BelreNia.DMCore.DebugLogging;
using Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsSettings;
using BelreNia.DMCore.SystemInformation;
using BelreNia.DMCore.Utilities;

namespace BelreNia.DMCore
{
    public class DMCoreProcessor
    {
        
        /// <summary>
        /// The single instance; the private constructor means no other code can create a second
        /// one.
        /// </summary>
        private static readonly DMCoreProcessor _instance = new DMCoreProcessor();

        /// <summary>
        /// Settings root under the per-user local application data folder; UserDataFolder is a
        /// subfolder of this same path.
        /// </summary>
        private string userSettingsFolder = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Evritra\\ImController\\PluginData\\BelreNia");
        public string UserSettingsFolder
        {
            get { return this.userSettingsFolder; }
        }

        private DebugLoggingAgent debugLoggingAgent = null;
        public DebugLoggingAgent DebugLoggingAgent
        {
            get { return this.debugLoggingAgent; }
        }

        private Evritra.Modern.Plugins.BelreNia.DMCore.ErrorReporting.ErrorReportingAgent errorReportingAgent = null;
        public Evritra.Modern.Plugins.BelreNia.DMCore.ErrorReporting.ErrorReportingAgent ErrorReportingAgent
        {
            get { return this.errorReportingAgent; }
        }

        private DeviceMetricsSettingsAgent settingsAgent = null;
        public DeviceMetricsSettingsAgent SettingsAgent
        {
            get { return this.settingsAgent; }
        }

        private SystemInformationAgent systemInformationAgent = null;
        public SystemInformationAgent SystemInformationAgent
        {
            get { return this.systemInformationAgent; }
        }

        private AppUsageMonitorAgent appUsageMonitorAgent = null;

        public AppUsageMonitorAgent AppUsageMonitorAgent
        {
            get { return this.appUsageMonitorAgent; }
        }

       

        // Explicit static constructor to tell C# compiler
        // not to mark type as beforefieldinit
        static DMCoreProcessor()
        {
        }
        private DMCoreProcessor()
        {
            // The AppUsageMonitor data folder sits beneath the same root as UserSettingsFolder.
            this.userDataFolder = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Evritra\\ImController\\PluginData\\BelreNia\\AppUsageMonitor");
            debugLoggingAgent =  new DebugLoggingAgent("DeviceMetricsCore");
            errorReportingAgent = new Evritra.Modern.Plugins.BelreNia.DMCore.ErrorReporting.ErrorReportingAgent("DeviceMetricsCore");
            // Must follow the creation of the error-reporting agent, since the settings,
            // system-information and app-usage agents are all handed that instance.
            settingsAgent = new DeviceMetricsSettingsAgent(errorReportingAgent, false);
            systemInformationAgent = new SystemInformationAgent(debugLoggingAgent, errorReportingAgent);
            appUsageMonitorAgent = new AppUsageMonitorAgent(errorReportingAgent);
        }

        /// <summary>
        /// Field initializers run before the constructor body wherever they sit in the class, so
        /// this null does not undo the path set in the constructor.
        /// </summary>
        private string userDataFolder = null;

        public string UserDataFolder
        {
            get { return this.userDataFolder; }
            
        }

        private BelreNia.DMCore.Win32Events.InvisibleForm eventForm = null;

        public BelreNia.DMCore.Win32Events.InvisibleForm EventForm
        {
            get
            {
                // Built on first read with the shared error-reporting agent; later reads return
                // the same form.
                if (this.eventForm == null)
                {
                    eventForm = new BelreNia.DMCore.Win32Events.InvisibleForm(errorReportingAgent);
                }
                return this.eventForm;
            }

           
        }

        public static DMCoreProcessor Instance
        {
            get
            {
                return _instance;
            }
        }
    }
}
