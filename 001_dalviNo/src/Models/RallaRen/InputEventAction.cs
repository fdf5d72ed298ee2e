namespace dalviNo.Models.RallaRen;

/// <summary>
/// Byte values sent on the wire; key, pointer and touch events share one field, so none may be
/// reused.
/// </summary>
public enum InputEventAction : byte
{
    KeyHit = 0,                 // for keys
    KeyTip = 1,                 // for keys
    KeyRelease = 2,             // for keys
    PointerRelative = 3,        // for keys
    /// <summary>
    /// Absolute pointer events use the X and Y coordinates of IInputEvent.
    /// </summary>
    PointerAbsolute = 4,        // for keys and mouse
    TouchDown = 5,              // for touch screens
    TouchMotion = 6,            // for touch screens
    TouchUp = 7,                // for touch screens
    TouchCancel = 8,            // for touch screens

    /// <summary>
    /// The names the window handlers and input events use for the same wire values: a key goes
    /// down (and is held) with KeyHit, a mouse event is an absolute pointer event.
    /// </summary>
    KeyPress = KeyHit,
    Press = KeyHit,
    Memory = KeyHit,
    Release = KeyRelease,
    Mouse = PointerAbsolute,
}
