/*
 * Decodes a webcam window's detail block: a content type byte, a 2-byte big-endian name length and
 * the UTF-8 camera name. Parse returns false if the block is under 3 bytes, if the content type
 * byte is not defined, or if the name is longer than the bytes that remain. ContentType is set
 * before the name check and keeps its value when that check fails.
 */
using System.Diagnostics;

namespace dalviNo.Models.RallaRen
{
    [DebuggerDisplay("{CameraName, nq}, {ContentType, nq}")]
    public class WebcamWindowTypeInfo : IWindowTypeInfo
    {

        #region Properties

        public string CameraName { get; private set; }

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

            int cameraNameLength = (data[1] << 8) + data[2];

            // A name length of 10 needs at least 13 bytes.
            if (cameraNameLength + 3 > data.Length)
            {
                return false;
            }

            byte[] cameraName = new byte[cameraNameLength];
            System.Array.Copy(data, 3, cameraName, 0, cameraNameLength);
            CameraName = System.Text.Encoding.UTF8.GetString(cameraName);

            return true;
        }

        #endregion

    }
}
