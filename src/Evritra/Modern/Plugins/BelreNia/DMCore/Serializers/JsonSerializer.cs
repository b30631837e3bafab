using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Evritra.Modern.Plugins.BelreNia.DMCore.Serializers
{
    /// <summary>
    /// Json Serializer
    /// </summary>
    public sealed class JsonSerializer
    {
        /// <summary>
        /// Serialize an object
        /// </summary>
        /// <param name="objectToSerialize">object that needs to be serialized</param>
        /// <returns>
        /// Returns the serialized string if serializing was successful, otherwise returns NULL
        /// </returns>
        public static string Serialize(object objectToSerialize)
        {
            // Null input returns null, not the text "null".
            string serializedString = null;
            if (objectToSerialize != null)
            {
                MemoryStream serializingStream = new MemoryStream();
                // Dictionaries become plain JSON objects instead of arrays of Key/Value entries.
                var settings = new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true };
                
                var serializer = new DataContractJsonSerializer(objectToSerialize.GetType(), settings);
                serializer.WriteObject(serializingStream, objectToSerialize);

                // Rewind after writing; otherwise ReadToEnd starts at the end and returns an empty
                // string.
                serializingStream.Position = 0;

                var streamReader = new StreamReader(serializingStream);
                serializedString = streamReader.ReadToEnd();

                streamReader.Dispose();
                serializingStream.Dispose();
            }
            return serializedString;
        }

        public static T Deserialize<T>(string rawJson) 
        {
            var result = default(T);

            // Null, empty or whitespace-only input returns default(T) without parsing.
            if (!string.IsNullOrWhiteSpace(rawJson))
            {
                using (var memStream = new MemoryStream(Encoding.Unicode.GetBytes(rawJson)))
                {
                    // The same format Serialize writes, so dictionaries are read from plain objects.
                    var serializer = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                    result = (T)serializer.ReadObject(memStream);
                }
            }

            return result;
        }
    }
}
