using System;
using System.Runtime.InteropServices;
using NLog;

namespace dalviNo.Helper
{
    /// <summary>
    /// Injects mouse input into the local desktop (touch back from the room display): positions
    /// are in pixels of the virtual screen, buttons are pressed and released as separate events.
    /// </summary>
    public static class Mouse
    {
        public enum MouseKeys
        {
            Left
        }

        private const uint INPUT_MOUSE = 0;

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        public static void Move(int x, int y)
        {
            if (!NativeMethods.SetCursorPos(x, y))
            {
                m_logger.Warn($"{nameof(Mouse)}.{nameof(Move)}({x}, {y}): Failed ({ExceptionHelper.FormatWin32Error()})");
            }
        }

        public static void ButtonDown(MouseKeys key)
        {
            Send(key switch { MouseKeys.Left => NativeMethods.MOUSEEVENTF.LEFTDOWN, _ => throw new ArgumentOutOfRangeException(nameof(key)) });
        }

        public static void ButtonUp(MouseKeys key)
        {
            Send(key switch { MouseKeys.Left => NativeMethods.MOUSEEVENTF.LEFTUP, _ => throw new ArgumentOutOfRangeException(nameof(key)) });
        }

        /// <summary>
        /// A button event without a position acts at the current cursor position.
        /// </summary>
        private static void Send(NativeMethods.MOUSEEVENTF flags)
        {
            var inputs = new[] { new NativeMethods.MOUSE_INPUT { type = INPUT_MOUSE, mi = new NativeMethods.MOUSEINPUT { dwFlags = flags } } };

            if (NativeMethods.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(NativeMethods.MOUSE_INPUT))) != inputs.Length)
            {
                m_logger.Warn($"{nameof(Mouse)}: Failed to send {flags} ({ExceptionHelper.FormatWin32Error()})");
            }
        }
    }
}
