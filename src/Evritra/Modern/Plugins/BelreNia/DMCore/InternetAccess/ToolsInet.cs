using System.Linq;
using System.Net.NetworkInformation;

namespace Evritra.Modern.Plugins.BelreNia.DMCore.InternetAccess
{
    public static class ToolsInet
    {
        /// <summary>
        /// True when the machine has a network interface that is up.
        /// </summary>
        public static bool IsInternetAvailable()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up);
        }
    }
}
