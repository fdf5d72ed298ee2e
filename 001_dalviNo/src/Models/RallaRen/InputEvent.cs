/*
 * Holds one mouse or keyboard input for a window and packs it into a fixed ten-byte record: the
 * window id, the action byte, then either key, X and Y, or, for key actions, only the key code,
 * each value written as two bytes with the high byte first.
 */
using System;

namespace dalviNo.Models.RallaRen
{
    public class InputEvent
    {
        public byte WindowId   { get; set; }
        public InputEventAction Action { get; set; }

        /// <summary>
        /// Will contain mouse keys
        /// </summary>
        public ushort Key { get; set; }
        public ushort X { get; set; }
        public ushort Y { get; set; }

        /// <summary>
        /// Will contain keycode
        /// </summary>
        public ushort KeyCode { get; set; }

        public InputEvent(byte windowId, InputEventAction action, ushort mouseKey, ushort x, ushort y)
        {
            WindowId = windowId;
            Action = action;
            Key = mouseKey;
            X = x;
            Y = y;
        }
        public InputEvent(byte windowId, InputEventAction action, ushort keyCode)
        {
            WindowId = windowId;
            Action = action;
            KeyCode = keyCode;
        }
        public byte[] ToByteArray()
        {
            // Key actions zero bytes 2 to 7 and put KeyCode in bytes 8 and 9, while other actions
            // zero the last two, so KeyCode 0x0141 ends the record with 0x01, 0x41.
            if(Action == InputEventAction.KeyPress || Action == InputEventAction.KeyTip || Action == InputEventAction.KeyRelease)
                return new byte[] { WindowId, (byte)Action, 0, 0, 0, 0, 0, 0, (byte)((this.KeyCode & 0xFF00) >> 8), (byte)(this.KeyCode & 0xFF) };
            else
                return new byte[] { WindowId, (byte)Action, (byte)((this.Key & 0xFF00) >> 8), (byte)(this.Key & 0xFF), (byte)((this.X & 0xFF00) >> 8), (byte)(this.X & 0xFF), (byte)((this.Y & 0xFF00) >> 8), (byte)(this.Y & 0xFF), 0, 0 };
        }
        public static readonly byte Size = 10;
    }
}
