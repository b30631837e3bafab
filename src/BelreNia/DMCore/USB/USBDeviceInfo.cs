namespace BelreNia.DMCore.USB
{
    /// <summary>
    /// One row of the USB mapping file.
    /// </summary>
    public class USBDeviceInfo
    {
        public string DeviceID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public string Service { get; set; }
        public string Driver { get; set; }
    }
}
