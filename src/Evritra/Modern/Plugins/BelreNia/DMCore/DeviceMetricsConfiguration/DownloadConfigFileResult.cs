/*
 * Success has the value 0 and the other outcomes follow in declaration order, so Failed is 4.
 */
namespace Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsConfiguration
{
    /// <summary>
    /// Outcome of ConfigFileDownloader.DownloadFile.
    /// </summary>
    public enum DownloadConfigFileResult
    {
        Success,
        Untrusted,
        NotModified,
        ServerCannotBeFound,
        Failed
    }
}
