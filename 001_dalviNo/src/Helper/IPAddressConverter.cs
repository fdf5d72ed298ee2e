using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace dalviNo.Helper
{
    public class IPAddressConverter : JsonConverter<IPAddress>
    {
        public override void Write(Utf8JsonWriter writer, IPAddress value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.ToString());
        }

        /// <summary>
        /// A null token or a malformed address makes Parse throw, which ends deserialization.
        /// </summary>
        public override IPAddress Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            return IPAddress.Parse(reader.GetString()!);
        }
    }
}
