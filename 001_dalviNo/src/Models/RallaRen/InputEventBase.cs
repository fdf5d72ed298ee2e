/*
 * Base for input events that builds a fixed 9-byte block. Its layout depends on whether Action is
 * one of the three key actions or a pointer action. Derived classes prepend their own addressing
 * bytes to this block.
 */
using System;

namespace dalviNo.Models.RallaRen
{
    public abstract class InputEventBase : IInputEvent
    {
        public static readonly byte Size = 9;

        public InputEventAction Action { get; set; }

        public ushort Key { get; set; }

        public ushort KeyCode { get; set; }


        public ushort X { get; set; }

        public ushort Y { get; set; }

        protected InputEventBase(InputEventAction action, ushort mouseKey, ushort x, ushort y)
        {
            this.Action = action;
            this.Key = mouseKey;
            this.X = x;
            this.Y = y;
        }

        /// <summary>
        /// Sets only Action and KeyCode, so Key, X and Y stay 0.
        /// </summary>
        protected InputEventBase(InputEventAction action, ushort keyCode)
        {
            this.Action = action;
            this.KeyCode = keyCode;
        }

        public virtual byte[] ToByteArray()
        {
            // For key actions the block is the action byte, six zero bytes, then KeyCode
            // big-endian, so KeyCode 0x0041 ends in 00 41. Any other action writes Key, X and Y as
            // big-endian pairs after the action byte, followed by two zero bytes.
            if ((this.Action == InputEventAction.KeyPress) || (this.Action == InputEventAction.KeyTip) || (this.Action == InputEventAction.KeyRelease))
            {
                return new byte[] { (byte)this.Action, 0, 0, 0, 0, 0, 0, (byte)((this.KeyCode & 0xFF00) >> 8), (byte)(this.KeyCode & 0x00FF) };
            }
            else
            {
                return new byte[] { (byte)this.Action, (byte)((this.Key & 0xFF00) >> 8), (byte)(this.Key & 0x00FF), (byte)((this.X & 0xFF00) >> 8), (byte)(this.X & 0x00FF), (byte)((this.Y & 0xFF00) >> 8), (byte)(this.Y & 0x00FF), 0, 0 };
            }
        }
    }
}
