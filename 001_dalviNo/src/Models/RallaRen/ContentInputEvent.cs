/*
 * Serialises a mouse or keyboard input event aimed at an application and an output into a 19-byte
 * big-endian block. The block holds 8 bytes of AppId, then 2 bytes of OutputSelection, then the 9
 * bytes that InputEventBase.ToByteArray produces.
 */
using System;

namespace dalviNo.Models.RallaRen
{
    public class ContentInputEvent : InputEventBase
    {
        /// <summary>
        /// The 9 base bytes plus 10 for AppId and the output give 19. Because `new` hides the base
        /// Size, code that reads Size through an InputEventBase reference still gets 9.
        /// </summary>
        public static readonly new byte Size = (byte)(InputEventBase.Size + 10);

        public ulong AppId { get; set; }

        public MelnotroOutput OutputSelection { get; set; }

        public ContentInputEvent(ulong appId, MelnotroOutput outputSelection, InputEventAction action, ushort mouseKey, ushort x, ushort y) : base(action, mouseKey, x, y)
        {
            this.AppId = appId;
            this.OutputSelection = outputSelection;
        }

        public ContentInputEvent(ulong appId, MelnotroOutput outputSelection, InputEventAction action, ushort keyCode) : base(action, keyCode)
        {
            this.AppId = appId;
            this.OutputSelection = outputSelection;
        }

        public override byte[] ToByteArray()
        {
            byte[] data = new byte[ContentInputEvent.Size];

            // AppId is written most significant byte first, so 0x0102030405060708 becomes 01 02 03
            // 04 05 06 07 08 in data[0..7].
            data[0] = (byte)((this.AppId & 0xFF00000000000000) >> 56);
            data[1] = (byte)((this.AppId & 0x00FF000000000000) >> 48);
            data[2] = (byte)((this.AppId & 0x0000FF0000000000) >> 40);
            data[3] = (byte)((this.AppId & 0x000000FF00000000) >> 32);
            data[4] = (byte)((this.AppId & 0x00000000FF000000) >> 24);
            data[5] = (byte)((this.AppId & 0x0000000000FF0000) >> 16);
            data[6] = (byte)((this.AppId & 0x000000000000FF00) >> 8);
            data[7] = (byte)(this.AppId & 0x00000000000000FF);

            // The enum value is cast to ushort and written as two big-endian bytes.
            data[8] = (byte)(((ushort)this.OutputSelection & 0xFF00) >> 8);
            data[9] = (byte)((ushort)this.OutputSelection & 0x00FF);

            byte[] inputEventData = base.ToByteArray();
            // The base block lands at offset 10 and fills data[10..18].
            Array.Copy(inputEventData, 0, data, 10, inputEventData.Length);

            return data;
        }
    }
}
