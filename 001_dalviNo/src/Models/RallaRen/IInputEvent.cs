/*
 * Declares an input event with an action, key codes and 16-bit coordinates, serialised through
 * ToByteArray.
 */
using System;

namespace dalviNo.Models.RallaRen
{
    public interface IInputEvent
    {
        InputEventAction Action { get; set; }
        UInt16 Key { get; set; }
        UInt16 KeyCode { get; set; }
        UInt16 X { get; set; }
        UInt16 Y { get; set; }

        byte[] ToByteArray();
    }
}
