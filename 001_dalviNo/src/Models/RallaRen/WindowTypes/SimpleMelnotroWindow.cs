/*
 * Parses a short form of the four-window message into SimpleMelnotroWindow objects holding only
 * id, type, fullscreen and mute. Each of the four records is a length byte followed by that many
 * bytes, and only the first three of those are read. Fields a record is too short to hold default
 * to None or false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace dalviNo.Models.RallaRen.WindowTypes
{
    [DebuggerDisplay("{Id, nq}: {WindowType, nq}, IsFullscreen={IsFullscreen, nq}, IsMuted={IsMuted, nq}")]
    public class SimpleMelnotroWindow : ISimpleMelnotroWindow
    {
        public byte Id { get; }

        public WindowType WindowType { get; }

        public bool IsFullscreen { get; }

        public bool IsMuted { get; }

        public SimpleMelnotroWindow(byte id, WindowType windowType, bool isFullscreen, bool isMuted)
        {
            Id = id;
            WindowType = windowType;
            IsFullscreen = isFullscreen;
            IsMuted = isMuted;
        }
    }

    public class SimpleMelnotroWindows : IDataParser
    {
        public List<ISimpleMelnotroWindow> Windows { get; } = new List<ISimpleMelnotroWindow>();

        public ushort ReferenceWidth { get; private set; }

        public ushort ReferenceHeight { get; private set; }

        /// <summary>
        /// No header is read, so the first record starts at offset 0, and Windows is appended to,
        /// not cleared. For example, lengths 3, 0, 1, 3 consume 4 + 1 + 2 + 4 = 11 bytes, with the
        /// zero-length slot stored as None.
        /// </summary>
        public bool Parse(byte[] data)
        {
            if (data.Length < 4)
            {
                return false;
            }
            int index = 0;
            const byte numberOfWindowObjects = 4;      // Windows4
            for (byte idx = 0; idx < numberOfWindowObjects; idx++)
            {
                if (index >= data.Length)
                {
                    return false;
                }
                int contentLength = data[index];
                int startIndex = index + 1;
                if ((data.Length < startIndex + contentLength))
                {
                    return false;
                }
                bool isFullscreen = false;
                bool isMuted = false;
                WindowType windowType;
                // A zero-length record still counts as a slot, so Ids keep their 0 to 3 numbering.
                if (contentLength == 0)
                {
                    // No window type info present
                    windowType = WindowType.None;
                }
                else
                {
                    if (Enum.IsDefined(typeof(WindowType), data[startIndex]))
                    {
                        windowType = (WindowType)data[startIndex];
                    }
                    else
                    {
                        windowType = WindowType.None;
                    }
                    // Each flag is read only when the record is long enough to contain it.
                    isFullscreen = (contentLength > 1) && (data[startIndex + 1] == 1);
                    isMuted = (contentLength > 2) && (data[startIndex + 2] == 1);
                }
                if (data.Length < startIndex + contentLength)
                {
                    return false;
                }

                Windows.Add(new SimpleMelnotroWindow(idx, windowType, isFullscreen, isMuted));
                // The next record starts after the declared length, so any bytes past the third
                // are skipped.
                index = startIndex + contentLength;
            }
            return true;
        }
    }
}
