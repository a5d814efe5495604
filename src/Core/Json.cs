using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ZenraLor.Loyalty.Core
{
    /// <summary>
    /// The wire and journal format: DataContractJsonSerializer with its default settings, so the
    /// text of a value is the same on every write and callers may compare it. A reading that
    /// fails throws SerializationException unchanged.
    /// </summary>
    public static class Json
    {
        public static T Read<T>(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)Serializer(typeof(T)).ReadObject(stream);
            }
        }

        /// <summary>
        /// The runtime type is written, so a value passed as object keeps its own contract. Null
        /// is written as the JSON text null.
        /// </summary>
        public static string Write(object value)
        {
            if (value == null)
            {
                return "null";
            }
            using (var stream = new MemoryStream())
            {
                Serializer(value.GetType()).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static DataContractJsonSerializer Serializer(Type type)
        {
            return new DataContractJsonSerializer(type,
                new DataContractJsonSerializerSettings { MaxItemsInObjectGraph = int.MaxValue });
        }
    }
}
