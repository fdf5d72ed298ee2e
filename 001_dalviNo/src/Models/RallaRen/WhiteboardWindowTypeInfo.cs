/*
 * Decodes a whiteboard window's detail block by taking the user count from its first byte, so the
 * count ranges from 0 to 255; an empty block returns false and extra bytes are ignored.
 */
using System.Diagnostics;

namespace dalviNo.Models.RallaRen
{
    [DebuggerDisplay("{NumberOfUsers, nq}")]
    public class WhiteboardWindowTypeInfo : IWindowTypeInfo
    {

        #region Properties

        public int NumberOfUsers { get; private set; }

        #endregion

        #region Methods

        public bool Parse(byte[] data, WindowType windowType, bool isWindows3)
        {
            if (data.Length < 1)
            {
                return false;
            }

            NumberOfUsers = data[0];

            return true;
        }

        #endregion

    }
}
