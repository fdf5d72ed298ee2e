/*
 * Prefixes the 9-byte base input event with a one-byte WindowId, which gives a 10-byte block.
 */
using System;

namespace dalviNo.Models.RallaRen
{
    public class WindowInputEvent : InputEventBase
    {
        /// <summary>
        /// Because `new` hides the base Size, the value 10 is only seen through WindowInputEvent.
        /// </summary>
        public static readonly new byte Size = (byte)(InputEventBase.Size + 1);

        public byte WindowId { get; set; }

        public WindowInputEvent(byte windowId, InputEventAction action, ushort mouseKey, ushort x, ushort y) : base(action, mouseKey, x, y)
        {
            this.WindowId = windowId;
        }

        public WindowInputEvent(byte windowId, InputEventAction action, ushort keyCode) : base(action, keyCode)
        {
            this.WindowId = windowId;
        }

        public override byte[] ToByteArray()
        {
            byte[] data = new byte[WindowInputEvent.Size];

            data[0] = this.WindowId;

            byte[] inputEventData = base.ToByteArray();
            // The base bytes fill data[1..9].
            Array.Copy(inputEventData, 0, data, 1, inputEventData.Length);

            return data;
        }
    }
}
