/*
 * Holds one key's scan code and the text it types plain and with Shift, Alt or Ctrl; any modifier
 * left out is an empty string.
 */
namespace dalviNo.Models.KeyMapping;

public class KeyData(
    ushort keyCode,
    string key,
    string shiftModifier = "",
    string altModifier = "",
    string ctrlModifier = "")
{
    public ushort KeyCode = keyCode;
    public string Key = key;
    public string ShiftModifier = shiftModifier;
    public string AltModifier = altModifier;
    public string CtrlModifier = ctrlModifier;
}
