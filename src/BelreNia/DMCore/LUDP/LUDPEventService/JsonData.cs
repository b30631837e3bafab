/*
 * Data contracts that JsonSerializer turns into JSON for the tracking call: a device description,
 * an event record and a wrapper pairing one device with an array of events. LUDPDataService fills
 * and serializes the device and event types each on their own. The DataMember names fix the JSON
 * keys, so renaming a property leaves the output unchanged while changing a Name changes what the
 * receiver sees.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BelreNia.DMCore.LUDP.LUDPEventService
{
    [DataContract]
    [Serializable]
    internal sealed class JsonData
    {
        [DataMember(Name = "device_info")]
        public JsonDeviceInfo device_info { get; set; }

        [DataMember(Name = "events")]
        public JsonEventData[] events { get; set; }
    }

    [DataContract]
    [Serializable]
    internal sealed class JsonDeviceInfo
    {
        /// <summary>
        /// Filled from the registry ProductName, or "Other" when it is missing.
        /// </summary>
        [DataMember(Name = "d_os")]
        public string d_os { get; set; }

        /// <summary>
        /// Version text built by GetOSVersion as major.minor.build.
        /// </summary>
        [DataMember(Name = "d_osver")]
        public string d_osver { get; set; }

        [DataMember(Name = "d_lang")]
        public string d_lang { get; set; }

        [DataMember(Name = "d_geo")]
        public string d_geo { get; set; }

        [DataMember(Name = "d_brand")]
        public string d_brand { get; set; }

        [DataMember(Name = "d_subbrand")]
        public string d_subbrand { get; set; }

        [DataMember(Name = "d_fam")]
        public string d_fam { get; set; }

        [DataMember(Name = "d_mtm")]
        public string d_mtm { get; set; }

        /// <summary>
        /// Holds the hash of the serial number from RealTimeEventEngine.HashData, not the raw
        /// serial.
        /// </summary>
        [DataMember(Name = "d_id")]
        public string d_id { get; set; }

        /// <summary>
        /// Local time plus the UTC offset text, as built by GetDateTimeNow.
        /// </summary>
        [DataMember(Name = "d_time")]
        public string d_time { get; set; }
    }

   [DataContract]
   [Serializable]
    internal sealed class JsonEventData
    {
        [DataMember(Name = "e_name")]
        public string e_name { get; set; }

        [DataMember(Name = "e_cat")]
        public string e_cat { get; set; }

        [DataMember(Name = "e_subcat")]
        public string e_subcat { get; set; }

        /// <summary>
        /// Kept as text; CreateEventInfo sets "1" when the caller gives no EventCount.
        /// </summary>
        [DataMember(Name = "e_cnt")]
        public string e_cnt { get; set; }

        [DataMember(Name = "e_prty")]
        public string e_prty { get; set; }

        [DataMember(Name = "e_time")]
        public string e_time { get; set; }

        [DataMember(Name = "e_endtime")]
        public string e_endtime { get; set; }

        /// <summary>
        /// Every parameter not mapped to a field above; written as a plain JSON object because
        /// Serialize sets UseSimpleDictionaryFormat.
        /// </summary>
        [DataMember(Name = "e_data")]
        public Dictionary<string, string> e_data { get; set; }
    }
}
