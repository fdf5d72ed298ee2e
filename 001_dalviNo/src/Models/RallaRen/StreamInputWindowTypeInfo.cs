/*
 * Decodes a stream input window's detail block: one content type byte, a 2-byte big-endian name
 * length and the UTF-8 stream name. Parse returns false if the block is under 3 bytes, if the
 * first byte is not a defined MelnotroContentType, or if the name runs past the end. ContentType
 * is a public field rather than a property.
 */
using System.Diagnostics;

namespace dalviNo.Models.RallaRen
{
    [DebuggerDisplay("{StreamName, nq}, {ContentType, nq}")]
    public class StreamInputWindowTypeInfo : IWindowTypeInfo
    {

        #region Properties

        public string StreamName { get; private set; }

        public MelnotroContentType ContentType;

        #endregion

        #region Methods

        public bool Parse(byte[] data, WindowType windowType, bool isWindows3)
        {
            if (data.Length < 3)
            {
                return false;
            }

            if (System.Enum.IsDefined(typeof(MelnotroContentType), data[0]))
            {
                ContentType = (MelnotroContentType)data[0];
            }
            else
            {
                return false;
            }

            // A length of 0 gives an empty StreamName and still succeeds.
            int streamNameLength = (data[1] << 8) + data[2];

            if (data.Length < 3 + streamNameLength)
            {
                return false;
            }

            byte[] streamName = new byte[streamNameLength];
            System.Array.Copy(data, 3, streamName, 0, streamNameLength);
            StreamName = System.Text.Encoding.UTF8.GetString(streamName);

            return true;
        }

        #endregion

    }
}
