namespace dalviNo.Models.KeyMapping;

/// <summary>
/// French (AZERTY) keyboard layout: the characters of each scan code, plain, with Shift and with AltGr.
/// </summary>
public class KeyMap_fr : KeyMapBase
{
    public KeyMap_fr()
    {
        Add(41, "²");
        Add(2, "&", "1");
        Add(3, "é", "2", "~");
        Add(4, "\"", "3", "#");
        Add(5, "'", "4", "{");
        Add(6, "(", "5", "[");
        Add(7, "-", "6", "|");
        Add(8, "è", "7", "`");
        Add(9, "_", "8", "\\");
        Add(10, "ç", "9", "^");
        Add(11, "à", "0", "@");
        Add(12, ")", "°", "]");
        Add(13, "=", "+", "}");
        Add(16, "a", "A");
        Add(17, "z", "Z");
        Add(18, "e", "E", "€");
        AddLetters(19, "rtyuiop");
        Add(26, "^", "¨");
        Add(27, "$", "£", "¤");
        Add(30, "q", "Q");
        AddLetters(31, "sdfghjkl");
        Add(39, "m", "M");
        Add(40, "ù", "%");
        Add(43, "*", "µ");
        Add(86, "<", ">");
        Add(44, "w", "W");
        AddLetters(45, "xcvbn");
        Add(50, ",", "?");
        Add(51, ";", ".");
        Add(52, ":", "/");
        Add(53, "!", "§");
    }
}
