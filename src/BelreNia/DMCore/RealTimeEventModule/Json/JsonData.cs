/*
 * Data contracts for one JSON payload. JsonData is the top level: an identity, a d_id, app info
 * and an array of events. The DataMember names, not the property names, set the JSON keys. Every
 * event field is a string, including the count and both times.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace BelreNia.DMCore.RealTimeEventModule.Json
{
    [Serializable]
    [DataContract]
    sealed class JsonAppData
    {
        [DataMember(Name = "a_key")]
        public string a_key { set; get; }
        [DataMember(Name = "a_ver")]
        public string a_ver { set; get; }
    }

    [Serializable]
    [DataContract]
    sealed class JsonEventData
    {
        [DataMember(Name = "e_name")]
        public string e_name { set; get; }

        [DataMember(Name = "e_cat")]
        public string e_cat { set; get; }

        [DataMember(Name = "e_subcat")]
        public string e_subcat { set; get; }

        [DataMember(Name = "e_cnt")]
        public string e_cnt { set; get; }

        [DataMember(Name = "e_time")]
        public string e_time { set; get; }

        [DataMember(Name = "e_endtime")]
        public string e_endtime { set; get; }

        /// <summary>
        /// Free-form key/value pairs. JsonSerializer turns on UseSimpleDictionaryFormat, so this is
        /// written as a plain JSON object such as {"k":"v"} rather than as an array of Key/Value
        /// entries.
        /// </summary>
        [DataMember(Name = "e_data")]
        public Dictionary<string, string> e_data { set; get; }
    }

    [Serializable]
    [DataContract]
    sealed class JsonIdentity
    {
        /// <summary>
        /// DataContractJsonSerializer writes Guid members as JSON strings.
        /// </summary>
        [DataMember(Name = "anonUserId")]
        public Guid anonUserId { set; get; }

        [DataMember(Name = "anonDeviceId")]
        public string anonDeviceId { set; get; }

        [DataMember(Name = "clientAgentId")]
        public Guid clientAgentId { set; get; }

        [DataMember(Name = "APIKey")]
        public string APIKey { set; get; }
    }

    [Serializable]
    [DataContract]
    sealed class JsonData
    {
        [DataMember(Name = "identity")]
        public JsonIdentity identity { set; get; }

        [DataMember(Name = "d_id")]
        public string d_id { set; get; }

        [DataMember(Name = "app_info")]
        public JsonAppData app_info { set; get; }

        [DataMember(Name = "events")]
        public JsonEventData[] events { set; get; }
    }
}
