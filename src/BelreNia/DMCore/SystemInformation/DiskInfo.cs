/*
 * Carries one disk's details, all as strings, for serialization; DataContract serializers write
 * each marked property under the lowercase name given in its DataMember attribute.
 */
using System;

namespace BelreNia.DMCore.SystemInformation
{
    /// <summary>
    /// Both attributes apply: Serializable serves formatters that copy fields, while DataContract
    /// restricts contract serializers to members marked DataMember.
    /// </summary>
    [Serializable]
    [System.Runtime.Serialization.DataContract]
    public sealed class DiskInfo
    {
        #region Properties
        [System.Runtime.Serialization.DataMember(Name="disktype")]
        public string DiskType { get; set; }
        [System.Runtime.Serialization.DataMember(Name="firmwarerevision")]
        public string FirmwareRevision { get; set; }
        [System.Runtime.Serialization.DataMember(Name="freespace")]
        public string FreeSpace { get; set; }
        [System.Runtime.Serialization.DataMember(Name="interfacetype")]
        public string InterfaceType { get; set; }
        [System.Runtime.Serialization.DataMember(Name="mediatype")]
        public string MediaType { get; set; }
        [System.Runtime.Serialization.DataMember(Name="model")]
        public string Model { get; set; }
        [System.Runtime.Serialization.DataMember(Name="name")]
        public string Name { get; set; }
        [System.Runtime.Serialization.DataMember(Name="partitions")]
        public string Partitions { get; set; }
        [System.Runtime.Serialization.DataMember(Name="pnpdeviceid")]
        public string PNPDeviceID { get; set; }
        [System.Runtime.Serialization.DataMember(Name="size")]
        public string Size { get; set; }
        [System.Runtime.Serialization.DataMember(Name="status")]
        public string Status { get; set; }
        /// <summary>
        /// DeviceID has no DataMember attribute, so DataContract serialization leaves it out of the
        /// output, and it stays null after reading such data.
        /// </summary>
        public string DeviceID { get; set;
        }
        #endregion
    }
}
