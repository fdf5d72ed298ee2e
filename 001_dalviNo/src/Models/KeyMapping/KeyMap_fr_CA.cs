namespace dalviNo.Models.KeyMapping;

/// <summary>
/// Canadian French keyboard layout: the characters of each scan code, plain, with Shift and with AltGr.
/// </summary>
public class KeyMap_fr_CA : KeyMapBase
{
    public KeyMap_fr_CA()
    {
        Add(41, "#", "|", "\\");
        Add(2, "1", "!", "±");
        Add(3, "2", "\"", "@");
        Add(4, "3", "/", "£");
        Add(5, "4", "$", "¢");
        Add(6, "5", "%", "¤");
        Add(7, "6", "?", "¬");
        Add(8, "7", "&", "¦");
        Add(9, "8", "*", "²");
        Add(10, "9", "(", "³");
        Add(11, "0", ")", "¼");
        Add(12, "-", "_", "½");
        Add(13, "=", "+", "¾");
        AddLetters(16, "qwertyui");
        Add(24, "o", "O", "§");
        Add(25, "p", "P", "¶");
        Add(26, "^", "^", "[");
        Add(27, "¸", "¨", "]");
        AddLetters(30, "asdfghjkl");
        Add(39, ";", ":", "~");
        Add(40, "`", "`", "{");
        Add(43, "<", ">", "}");
        Add(86, "«", "»", "°");
        AddLetters(44, "zxcvbn");
        Add(50, "m", "M", "µ");
        Add(51, ",", "'", "¯");
        Add(52, ".", ".");
        Add(53, "é", "É", "´");
    }
}
