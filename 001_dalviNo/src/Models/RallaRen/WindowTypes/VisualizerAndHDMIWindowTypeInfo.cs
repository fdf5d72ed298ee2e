/*
 * Decodes a visualizer or HDMI input: a big-endian 32-bit source index followed by a
 * length-prefixed, percent-escaped UTF-8 input name.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace dalviNo.Models.RallaRen.WindowTypes
{
    [DebuggerDisplay("{InputName, nq}, {Index, nq}")]
    public class VisualizerAndHDMIWindowTypeInfo : IWindowTypeInfo
    {
        // Index of the input signal source
        public int Index { get; private set; }

        public string InputName { get; private set; }

        /// <summary>
        /// Needs 6 bytes for the index and name length plus the name itself, so a 3-byte name needs
        /// 9. When the name does not fit, Index is already updated before false is returned.
        /// </summary>
        public bool Parse(Byte[] data, WindowType windowType, Boolean isWindows3)
        {
            if (data.Length < 6)
            {
                return false;
            }
            Index = (data[0] << 24) + (data[1] << 16) + (data[2] << 8) + (data[3]);

            int nameLength = (data[4] << 8) + (data[5]);
            if (data.Length < 6 + nameLength)
            {
                return false;
            }
            byte[] nameBuffer = new byte[nameLength];
            Array.Copy(data, 6, nameBuffer, 0, nameLength);
            InputName = Uri.UnescapeDataString(Encoding.UTF8.GetString(nameBuffer));

            return true;
        }
    }
}
