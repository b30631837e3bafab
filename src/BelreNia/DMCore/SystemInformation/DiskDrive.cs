/*
 * Holds string constants whose values match their field names, giving one place to spell the disk
 * drive property keys used with System.Management.
 */
using System.Management;

namespace BelreNia.DMCore.SystemInformation
{
    internal sealed class DiskDrive
    {
        public static readonly string FirmwareRevision = "FirmwareRevision";
        public static readonly string InterfaceType = "InterfaceType";
        public static readonly string MediaType = "MediaType";
        public static readonly string Model = "Model";
        public static readonly string Name = "Name";
        public static readonly string Partitions = "Partitions";
        public static readonly string PNPDeviceID = "PNPDeviceID";
        public static readonly string Size = "Size";
        public static readonly string Status = "Status";
        public static readonly string DeviceID = "DeviceID";

        /// <summary>
        /// Antecedent and Dependent are the two reference properties of a WMI association object,
        /// kept apart from the drive's own property names above.
        /// </summary>
        public static readonly string Antecedent = "Antecedent";
        public static readonly string Dependent = "Dependent";
    }

    
}
