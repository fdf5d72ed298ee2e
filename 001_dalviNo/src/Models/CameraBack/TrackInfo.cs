/*
 * One requested track: the remote stream id and optional capture constraints.
 */
using System.Text.Json.Serialization;

namespace dalviNo.Models.CameraBack
{
    internal class TrackInfo
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("constraints")]
        public Constraints? Constraints { get; set; }
    }
}
