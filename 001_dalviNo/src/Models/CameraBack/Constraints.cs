/*
 * JSON shape of the per-track capture constraints sent in a stream request: optional width, height
 * and frame rate, each carrying only an ideal integer value.
 */
using System.Text.Json.Serialization;

namespace dalviNo.Models.CameraBack
{
    internal class Constraints
    {
        [JsonPropertyName("width")]
        public Constraint? Width { get; set; }

        [JsonPropertyName("height")]
        public Constraint? Height { get; set; }

        [JsonPropertyName("frameRate")]
        public Constraint? FrameRate { get; set; }
    }

    internal class Constraint
    {
        [JsonPropertyName("ideal")]
        public int Ideal { get; set; }
    }
}
