namespace dalviNo.Models.KeyMapping;

/// <summary>
/// German (QWERTZ) keyboard layout: the characters of each scan code, plain, with Shift and with AltGr.
/// </summary>
public class KeyMap_de : KeyMapBase
{
    public KeyMap_de()
    {
        Add(41, "^", "°");
        Add(2, "1", "!");
        Add(3, "2", "\"", "²");
        Add(4, "3", "§", "³");
        Add(5, "4", "$");
        Add(6, "5", "%");
        Add(7, "6", "&");
        Add(8, "7", "/", "{");
        Add(9, "8", "(", "[");
        Add(10, "9", ")", "]");
        Add(11, "0", "=", "}");
        Add(12, "ß", "?", "\\");
        Add(13, "´", "`");
        Add(16, "q", "Q", "@");
        Add(17, "w", "W");
        Add(18, "e", "E", "€");
        AddLetters(19, "rt");
        Add(21, "z", "Z");
        AddLetters(22, "uiop");
        Add(26, "ü", "Ü");
        Add(27, "+", "*", "~");
        AddLetters(30, "asdfghjkl");
        Add(39, "ö", "Ö");
        Add(40, "ä", "Ä");
        Add(43, "#", "'");
        Add(86, "<", ">", "|");
        Add(44, "y", "Y");
        AddLetters(45, "xcvbn");
        Add(50, "m", "M", "µ");
        Add(51, ",", ";");
        Add(52, ".", ":");
        Add(53, "-", "_");
    }
}
