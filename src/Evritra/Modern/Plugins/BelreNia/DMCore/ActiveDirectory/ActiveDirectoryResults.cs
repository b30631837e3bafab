using System;
using Microsoft.Win32;
using Evritra.Modern.Utilities.Services.Logging;

namespace Evritra.Modern.Plugins.BelreNia.DMCore.ActiveDirectory
{
    /// <summary>
    /// Active directory results.
    /// </summary>
    public class ActiveDirectoryResults
    {
        /// <summary>
        /// Initializes a new instance of the activedirectoryresults class.
        /// </summary>
        public ActiveDirectoryResults()
        {
            // NotConfigured in both fields is what a caller receives when neither hive holds a
            // value.
            Value = SettingValue.NotConfigured;
            Type = SettingType.NotConfigured;
        }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        public SettingValue Value
        {
            get;
            set;
        }

        /// <summary>
        /// Values that represent Setting Types.
        /// </summary>
        public enum SettingType
        {
            /// <summary>
            /// Policy means the value came from HKLM, and Preference means it came from HKCU.
            /// </summary>
            NotConfigured,
            Policy,
            Preference
        }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public SettingType Type
        {
            get;
            set;
        }

        /// <summary>
        /// Values that represent SettingValues.
        /// </summary>
        public enum SettingValue
        {
            /// <summary>
            /// NotConfigured is also the value returned when a lookup fails before any value is
            /// found.
            /// </summary>
            NotConfigured,
            Disabled,
            Enabled
        }
    }
}
