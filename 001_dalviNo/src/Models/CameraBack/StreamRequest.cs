/*
 * JSON message asking the remote side for one track per video slot, with the type defaulting to
 * request.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace dalviNo.Models.CameraBack
{
    internal class StreamRequest
    {
        [JsonPropertyName("type")]
        public string Type { get; set; } = "request";

        [JsonPropertyName("tracks")]
        public List<TrackInfo> Tracks { get; set; } = new List<TrackInfo>();
    }
}
