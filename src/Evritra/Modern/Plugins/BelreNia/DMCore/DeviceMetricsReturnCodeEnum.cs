namespace Evritra.Modern.Plugins.BelreNia.DMCore
{
    /// <summary>
    /// Return code of DeviceMetricsData.
    /// </summary>
    public enum DeviceMetricsReturnCodeEnum
    {
        Success,
        ErrorOccurred
    }
}
