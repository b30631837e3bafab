namespace Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsConfiguration
{
    /// <summary>
    /// Occurrence of an EtlParam or CustomParam, read from its "occurrence" attribute.
    /// </summary>
    public enum OccurrenceE
    {
        first
    }
}
