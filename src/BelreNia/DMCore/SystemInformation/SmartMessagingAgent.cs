using System;
using BelreNia.DMCore.Utilities;

namespace BelreNia.DMCore.SystemInformation
{
    /// <summary>
    /// Writes the tags that smart messaging reads under HKLM\SOFTWARE\Evritra\BelreNia\SmartMessaging.
    /// </summary>
    public static class SmartMessagingAgent
    {
        private const string SmartMessagingKey = @"SOFTWARE\Evritra\BelreNia\SmartMessaging";

        /// <summary>
        /// Tags the drive as low on space when its free space is at most percent of its size.
        /// Returns false, writing nothing, when a value does not parse or the space is not low.
        /// </summary>
        public static bool WriteLowDriveMessage(string size, string freeSpace, string percent)
        {
            decimal total, free, limit;
            if (decimal.TryParse(size, out total) && decimal.TryParse(freeSpace, out free) && decimal.TryParse(percent, out limit)
                && total > 0 && free >= 0 && free * 100 <= total * limit)
            {
                return RegistryEx.HKLM.X64.Set(SmartMessagingKey, "LowDriveSpace", "True");
            }
            return false;
        }

        public static void WriteStorageTagDate()
        {
            RegistryEx.HKLM.X64.Set(SmartMessagingKey, "StorageTagDate", DateTime.Now.ToString("yyyy-MM-dd"));
        }
    }
}
