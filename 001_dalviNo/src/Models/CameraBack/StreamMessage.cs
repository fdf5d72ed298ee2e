/*
 * JSON shape of an announcement received on the control channel: a list of available streams, each
 * with a type string, per-type index, id and label; empty defaults keep missing fields non-null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace dalviNo.Models.CameraBack
{
    internal class StreamMessage
    {
        [JsonPropertyName("available")]
        public List<StreamItem> Available { get; set; } = new List<StreamItem>();
    }

    internal class StreamItem
    {
        [JsonPropertyName("type")]
        public string Type { get; set; } = "";

        [JsonPropertyName("indexOfType")]
        public int IndexOfType { get; set; }

        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("label")]
        public string Label { get; set; } = "";
    }
}
