/*
 * Holds one stream advertised by the remote side, with its source mapped to HDMI or webcam and a
 * display label.
 */
namespace dalviNo.Models.CameraBack
{
    internal class StreamAnnouncement
    {
        public enum StreamSourceType
        {
            HDMI,
            WEBCAM
        }

        public string Id { get; set; }
        public string Label { get; set; }
        public StreamSourceType SourceType { get; set; }
        public int IndexOfType { get; set; }
    }
}
