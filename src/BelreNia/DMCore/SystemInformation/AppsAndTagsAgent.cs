using Evritra.Modern.CoreTypes.Models.AppTagList;
using Evritra.Modern.Plugins.BelreNia.DMCore.DebugLogging;
using Evritra.Modern.Plugins.BelreNia.DMCore.ErrorReporting;
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace BelreNia.DMCore.SystemInformation
{
    /// <summary>
    /// Class to modularize getting Apps and Tags data
    /// </summary>
    public sealed class AppsAndTagsAgent
    {
        #region Class private constants

        /// <summary>
        /// Apps and Tags file path relative to the common application data folder
        /// </summary>
        private const string AppsAndTagsFilePath = "Evritra\\ImController\\shared\\AppsAndTags.xml";

        #endregion Class private constants

        /// <summary>
        /// Cached app and tag collection
        /// </summary>
        private AppAndTagCollection _appsAndTags;
        
        /// <summary>
        /// Location of Apps and Tags file
        /// </summary>
        private string _appsAndTagsFile;

		/// <summary>
		/// Debug logging agent to use
		/// </summary>
		private DebugLoggingAgent _debuggingAgent;

		/// <summary>
		/// Error reporting agent to use
		/// </summary>
		private ErrorReportingAgent _errorReportingAgent;

		/// <summary>
		/// AppsAndTagsAgent constructor
		/// </summary>
		/// <param name="debuggingAgent"></param>
		/// <param name="errorReportingAgent"></param>
		public AppsAndTagsAgent(DebugLoggingAgent debuggingAgent, ErrorReportingAgent errorReportingAgent)
        {
            // Both agents are required; the catalog path is built only after the check passes.
            if ((debuggingAgent != null) && (errorReportingAgent != null))
            {
                // Build the path to the Apps and Tags file
                _appsAndTagsFile = Path.Combine(Environment.GetFolderPath(
                                                        System.Environment.SpecialFolder.CommonApplicationData),
                                                        AppsAndTagsAgent.AppsAndTagsFilePath);
                _debuggingAgent = debuggingAgent;
                _errorReportingAgent = errorReportingAgent;
            }
            else
            {
                throw new ArgumentNullException("One or more parameters null in AppsAndTagsAgent");
            }
        }

		/// <summary>
		/// Retrieves installed application information from Apps and Tags by name
		/// </summary>
		/// <param name="processName"></param>
		/// <returns></returns>
		public InstalledApp GetInstalledAppInfo(string processName)
        {
            InstalledApp info = null;
            // The catalog is loaded on first use and reused afterwards.
            if (_appsAndTags == null)
            {
                LoadAppsAndTags();
            }
            if ((String.IsNullOrWhiteSpace(processName) == false) && (_appsAndTags != null) && (_appsAndTags.InstalledApps != null))
            {
                // Adding ".exe" lets "name" and "name.exe" find the same key. Like the key match
                // below, this suffix test ignores case.
                if (processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) == false)
                {
                    processName = processName + ".exe";
                }
                info = _appsAndTags.InstalledApps.FirstOrDefault(a => a.Key.Equals(processName, StringComparison.InvariantCultureIgnoreCase));
            }
            return info; 
        }
        private void LoadAppsAndTags()
        {
            StreamReader reader = null;
            if (_appsAndTags == null)
            {
                // The empty collection is assigned before the file is read. A missing file
                // therefore leaves an empty catalog; an unreadable one leaves none, so later calls
                // retry.
                _appsAndTags = new AppAndTagCollection();
                try
                {
                
                    // Do we have an Apps and Tags file?
                    if (File.Exists(_appsAndTagsFile))
                    {
                        // Load the Apps and Tags file
                        XmlSerializer serializer = new XmlSerializer(typeof(AppAndTagCollection));
                        reader = new StreamReader(_appsAndTagsFile);
                        // DTDs are ignored and no resolver is set, so the catalog cannot pull in
                        // external entities.
                        XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                        _appsAndTags = (AppAndTagCollection)serializer.Deserialize(XmlReader.Create(reader, settings));
                    }
                }
                catch
                {
                    _appsAndTags = null;
                }
                finally
                {
                    if(reader != null)
                        reader.Close();
                }
            }
        }

        public InstalledApp GetInstalledAppInfoByDisplayName(string displayName)
        {
            // Null, empty or whitespace names return null without loading the catalog.
            if (string.IsNullOrEmpty(displayName) || string.IsNullOrWhiteSpace(displayName))
            {
                return null;
            }

            if (_appsAndTags == null)
            {
                LoadAppsAndTags();
            }

            if(_appsAndTags != null && _appsAndTags.InstalledApps != null)
            {
                // The match ignores case, and the first entry found wins.
                return _appsAndTags.InstalledApps.FirstOrDefault(a => a.DisplayName.Equals(displayName, 
                    StringComparison.InvariantCultureIgnoreCase));
            }

            return null;
        }
    }
}
