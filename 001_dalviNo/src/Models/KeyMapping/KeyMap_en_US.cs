namespace dalviNo.Models.KeyMapping;

/// <summary>
/// US English (QWERTY) keyboard layout: the characters of each scan code, plain, with Shift and with AltGr.
/// </summary>
public class KeyMap_en_US : KeyMapBase
{
    public KeyMap_en_US()
    {
        Add(41, "`", "~");
        Add(2, "1", "!");
        Add(3, "2", "@");
        Add(4, "3", "#");
        Add(5, "4", "$");
        Add(6, "5", "%");
        Add(7, "6", "^");
        Add(8, "7", "&");
        Add(9, "8", "*");
        Add(10, "9", "(");
        Add(11, "0", ")");
        Add(12, "-", "_");
        Add(13, "=", "+");
        AddLetters(16, "qwertyuiop");
        Add(26, "[", "{");
        Add(27, "]", "}");
        Add(43, "\\", "|");
        AddLetters(30, "asdfghjkl");
        Add(39, ";", ":");
        Add(40, "'", "\"");
        AddLetters(44, "zxcvbnm");
        Add(51, ",", "<");
        Add(52, ".", ">");
        Add(53, "/", "?");
    }
}
