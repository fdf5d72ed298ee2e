/*
 * Reads a whiteboard window's payload, whose first byte is the user count (0–255); any later bytes
 * are ignored.
 */
using System.Diagnostics;

namespace dalviNo.Models.RallaRen.WindowTypes
{
    [DebuggerDisplay("{NumberOfUsers, nq}")]
    public class WhiteboardWindowTypeInfo : IWindowTypeInfo
    {
        public int NumberOfUsers { get; private set; }

        public bool Parse(byte[] data, WindowType windowType, bool isWindows3)
        {
            if (data.Length < 1)
                return false;

            NumberOfUsers = data[0];
            return true;
        }
    }
}
