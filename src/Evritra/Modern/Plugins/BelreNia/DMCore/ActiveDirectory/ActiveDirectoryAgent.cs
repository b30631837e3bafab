/*
 * Reads one named value from a fixed policy subkey, first under HKEY_LOCAL_MACHINE and, only when
 * that yields nothing, under HKEY_CURRENT_USER, and folds it into an ActiveDirectoryResults. A
 * machine value marks the result as Policy and a user value as Preference. The text "0" or "false"
 * maps to Disabled, and any other non-empty text maps to Enabled. If neither hive has a non-empty
 * value, the result keeps its NotConfigured defaults. Both registry helpers log their own errors
 * and return null, so a failed read looks the same as an absent value.
 */
using System;
using Microsoft.Win32;
using Evritra.Modern.Utilities.Services.Logging;

namespace Evritra.Modern.Plugins.BelreNia.DMCore.ActiveDirectory
{
    public sealed class ActiveDirectoryAgent
    {
        /// <summary>
        /// A series of static constants for use by the class.
        /// </summary>
        internal static class constants
        {
            /// <summary>
            /// Subkey path opened relative to each hive root; the same path serves both the machine
            /// and the user lookup.
            /// </summary>
            public static readonly string MetricCollectionLocation = "Software\\Policies\\Evritra\\DeviceImprovementPlugin";
        }

        /// <summary>
        /// Kept per thread, so callers on different threads do not overwrite each other's result. A
        /// caller's returned reference is unaffected when a later call on the same thread assigns a
        /// new object here.
        /// </summary>
        [ThreadStatic]
        private static ActiveDirectoryResults _result;

        /// <summary>
        /// Gets the setting value.
        /// </summary>
        /// <param name="settingName">Name of the setting.</param>
        /// <returns>An ActiveDirectoryResults.</returns>
        public static ActiveDirectoryResults GetSettingValue(string settingName)
        {
            try
            {
                // Each call replaces this per-thread field with a fresh result.
                _result = new ActiveDirectoryResults();
                object valueMachine = GetSettingForLocalMachine(settingName);
                // Convert.ToString turns null into an empty string, so a missing subkey, a missing
                // value or an empty string value all fall through to the user hive. Numeric
                // registry data is compared as text: a DWORD of 1 becomes "1" and yields Enabled.
                if (!string.IsNullOrEmpty(Convert.ToString(valueMachine)))
                {
                    //for a policy, it will only be wrriten to hklm
                    _result.Type = ActiveDirectoryResults.SettingType.Policy;
                    // The test trims the text and ignores case, so " False " and "0" give
                    // Disabled, while "no" or "2" give Enabled.
                    if (Convert.ToString(valueMachine).Trim().Equals("0", StringComparison.OrdinalIgnoreCase) ||
                        Convert.ToString(valueMachine).Trim().Equals("false", StringComparison.OrdinalIgnoreCase))
                    {
                        _result.Value = ActiveDirectoryResults.SettingValue.Disabled;
                    }
                    else
                    {
                        _result.Value = ActiveDirectoryResults.SettingValue.Enabled;
                    }
                }
                else // nothing in hklm, so lets check hkcu
                {
                    // if not in hklm, lets check hkcu
                    object valueUser = GetSettingForCurrentUser(settingName);
                    // Reached only when the machine value is null or empty. An empty user value
                    // leaves both Type and Value at NotConfigured.
                    if (!string.IsNullOrEmpty(Convert.ToString(valueUser)))
                    {
                        _result.Type = ActiveDirectoryResults.SettingType.Preference;
                        if (Convert.ToString(valueUser).Trim().Equals("0", StringComparison.OrdinalIgnoreCase) ||
                            Convert.ToString(valueUser).Trim().Equals("false", StringComparison.OrdinalIgnoreCase))
                        {
                            _result.Value = ActiveDirectoryResults.SettingValue.Disabled;
                        }
                        else
                        {
                            _result.Value = ActiveDirectoryResults.SettingValue.Enabled;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Returns the result as filled in before the failure, so Type and Value may still
                // hold their NotConfigured defaults.
                Logger.Log(Logger.LogSeverity.Debug, "Could not determine if Metric collection was disabled. {0}", ex.Message);
                return _result;
            }
            return _result;

        }

        /// <summary>
        /// Gets the setting for current user.
        /// </summary>
        /// <param name="settingName">Name of the setting.</param>
        /// <returns>An object.</returns>
        private static object GetSettingForCurrentUser(string settingName)
        {
            object value = null;
            RegistryKey key = null;
            try
            {
                // OpenSubKey opens the key read-only and returns null when the subkey does not
                // exist, which leaves the value null.
                key = Registry.CurrentUser.OpenSubKey(constants.MetricCollectionLocation);
                if (key != null)
                {
                    value = key.GetValue(settingName);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Debug, "Unable to detect if AD disabled messenger via HKCU. {0}", ex.Message);
            }
            finally
            {
                if (key != null)
                {
                    // Closing in finally releases the registry handle whether or not the read
                    // succeeded.
                    key.Close();
                }
            }

            return value;
        }

        /// <summary>
        /// Gets the setting for local machine.
        /// </summary>
        /// <param name="settingName">Name of the setting.</param>
        /// <returns>An object.</returns>
        private static object GetSettingForLocalMachine(string settingName)
        {
            object value = null;
            RegistryKey key = null;

            try
            {
                // Same lookup as the user variant but against the machine hive. Errors are logged
                // and reported as null rather than thrown.
                key = Registry.LocalMachine.OpenSubKey(constants.MetricCollectionLocation);
                if (key != null)
                {
                    value = key.GetValue(settingName);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Debug, "Unable to detect if AD disabled messenger via HKLM. {0}", ex.Message);
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }
            return value;
        }
    }
}
