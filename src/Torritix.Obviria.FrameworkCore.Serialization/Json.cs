/*
 * Converts between objects and UTF-8 JSON text with DataContractJsonSerializer, using the type
 * argument as the contract.
 */
namespace Torritix.Obviria.FrameworkCore.Serialization
{
    using System.IO;
    using System.Runtime.Serialization.Json;
    using System.Text;

    /// <summary>
    /// JSON by the DataContract attributes the types carry.
    /// </summary>
    public static class Json
    {
        public static string Serialize<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                // The serializer writes UTF-8 bytes, which are decoded here into a string.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static T Deserialize<T>(string json)
        {
            // The text is encoded back to UTF-8 bytes for the serializer to read.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }
    }
}
