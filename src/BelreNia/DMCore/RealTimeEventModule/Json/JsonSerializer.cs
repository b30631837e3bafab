using System;
using System.Runtime.Serialization.Json;
using System.IO;

namespace BelreNia.DMCore.RealTimeEventModule.Json
{
    sealed class JsonSerializer
    {
        /// <summary>
        /// This method serializes object to json string.
        /// </summary>
        /// <param name="objectToSerialize"></param>
        /// <returns></returns>
        public static string Serialize(object objectToSerialize)
        {
            // Null input gives null, not "null".
            string jsonString = null;
            if (objectToSerialize != null)
            {
                MemoryStream memoryStream = new MemoryStream();
                DataContractJsonSerializerSettings settings = new DataContractJsonSerializerSettings();
                // Without this, dictionaries are written as arrays of {"Key":..,"Value":..}
                // objects.
                settings.UseSimpleDictionaryFormat = true;
                // The runtime type is used, so the object's actual members are written even when
                // it is passed as a base type.
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(objectToSerialize.GetType(), settings);
                serializer.WriteObject(memoryStream, objectToSerialize);
                // Rewind is required; the stream is at its end after WriteObject.
                memoryStream.Position = 0;
                StreamReader sr = new StreamReader(memoryStream);
                jsonString = sr.ReadToEnd();
                sr.Dispose();
                memoryStream.Dispose();
            }
            return jsonString;
        }
        /// <summary>
        /// This method deserializes the json into object.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="rawJson"></param>
        /// <returns></returns>
        public static T Deserialize<T>(string rawJson)
        {
            T requestInfo = default(T);
            // Null, empty or whitespace input returns default(T) instead of throwing.
            if (!String.IsNullOrWhiteSpace(rawJson))
            {
                // delegating the conversion of the byte array to a stream
                using (var stream = new MemoryStream(System.Text.Encoding.Unicode.GetBytes(rawJson)))
                {
                    // constructing the deserializer object and passing the expected type in the constructor
                    // The same format Serialize writes, so dictionaries are read from plain objects.
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                    
                    // deserializing the stream object with the help of the serializer
                    requestInfo = (T)serializer.ReadObject(stream);
                }
            }
            return requestInfo;
        }
    }
}
