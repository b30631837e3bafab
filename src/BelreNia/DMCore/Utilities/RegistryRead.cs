using System;

namespace BelreNia.DMCore.Utilities
{
    /// <summary>
    /// The plug-in's own registry values under HKLM\SOFTWARE\Evritra\BelreNia, read from the
    /// 64-bit view.
    /// </summary>
    public static class RegistryRead
    {
        private const string BelreNiaKey = @"SOFTWARE\Evritra\BelreNia";

        public static bool GetDogfooding()
        {
            return IsTrue(RegistryEx.HKLM.X64.GetStr(BelreNiaKey, "Dogfooding"));
        }

        public static bool GetRegisterDebug()
        {
            return IsTrue(RegistryEx.HKLM.X64.GetStr(BelreNiaKey, "Debug"));
        }

        /// <summary>
        /// The real-time report URL to use in place of the default; null when not set.
        /// </summary>
        public static string GetTestUrl()
        {
            return RegistryEx.HKLM.X64.GetStr(BelreNiaKey, "TestUrl");
        }

        /// <summary>
        /// The device registration URL to use in place of the default; null when not set.
        /// </summary>
        public static string GetRegisterDeviceUrlTest()
        {
            return RegistryEx.HKLM.X64.GetStr(BelreNiaKey, "RegisterDeviceUrlTest");
        }

        private static bool IsTrue(string value)
        {
            return value != null && (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase));
        }
    }
}
