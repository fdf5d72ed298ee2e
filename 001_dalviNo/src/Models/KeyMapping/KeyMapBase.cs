/*
 * Builds a table of keys for one keyboard layout and picks which layout table to use. Each entry
 * pairs a scan code with the text it types. Derived maps fill Keys through the protected Add
 * overloads and AddLetters. The space key on scan code 57 comes from the initializer, so every map
 * has it before any subclass adds keys. GetKeyMap chooses a subclass first from the active
 * keyboard layout code, then from the culture name, and otherwise returns the US map.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;

using dalviNo.Helper;

namespace dalviNo.Models.KeyMapping;

public class KeyMapBase
{
    /// <summary>
    /// Scan codes of the navigation and modifier keys; C# reads 084 as decimal 84, so the leading
    /// zero on RALT changes nothing.
    /// </summary>
    public ushort ESC = 1, BACK = 14, TAB = 15, RETURN = 28, LSHIFT = 42, RSHIFT = 54, LCTRL = 29, LALT = 56, RALT = 084, INS = 110, HOME = 71, PAGEUP = 73, DEL = 111, END = 79, PAGEDOWN = 81, UP = 72, LEFT = 75, DOWN = 80, RIGHT = 77;

    public Collection<KeyData> Keys { get; } =
    [
        new(57, " ")
    ];

    public KeyMapBase()
    {
    }

    protected void Add(ushort scanCode, string key)
    {
        Keys.Add(new KeyData(scanCode, key));
    }

    protected void Add(ushort scanCode, string key, string shift)
    {
        Keys.Add(new KeyData(scanCode, key, shift));
    }

    /// <summary>
    /// The fourth argument goes into KeyData's AltModifier slot, and Ctrl stays empty.
    /// </summary>
    protected void Add(ushort scanCode, string key, string shift, string altgr)
    {
        Keys.Add(new KeyData(scanCode, key, shift, altgr));
    }

    /// <summary>
    /// Adds a run of letter keys on consecutive scan codes, each with its capital on Shift.
    /// </summary>
    protected void AddLetters(ushort firstScanCode, string letters)
    {
        // One key per character on consecutive codes: AddLetters(16, "qwe") adds 16 q/Q, 17 w/W,
        // 18 e/E.
        for (int i = 0; i < letters.Length; i++)
        {
            Add((ushort)(firstScanCode + i), letters[i].ToString(), char.ToUpperInvariant(letters[i]).ToString());
        }
    }

    public static KeyMapBase GetKeyMap(System.Globalization.CultureInfo cultureInfo = null)
    {
        // With no culture passed, the current input language is used.
        cultureInfo ??= InputLanguageManager.Current.CurrentInputLanguage;

        string cultureName = cultureInfo.Name;
        string keyboardLayoutCode = NativeMethods.GetKeyboardLayoutCode();

        // Check keyboard layout code because of language combinations
        if (keyboardLayoutCode.EndsWith("0809"))
        {
            return new KeyMap_en_GB();
        }
        else if (keyboardLayoutCode.EndsWith("1009"))
        {
            return new KeyMap_fr_CA();
        }
        else if (keyboardLayoutCode.EndsWith("0407"))
        {
            return new KeyMap_de();
        }
        else if (keyboardLayoutCode.EndsWith("040C"))
        {
            return new KeyMap_fr();
        }
        else if (cultureName.StartsWith("en-GB"))
        {
            return new KeyMap_en_GB();
        }
        else if (cultureName.StartsWith("fr-CA"))
        {
            return new KeyMap_fr_CA();
        }
        else if (cultureName.StartsWith("de"))
        {
            return new KeyMap_de();
        }
        else if (cultureName.StartsWith("fr"))
        {
            return new KeyMap_fr();
        }
        // Any other layout and culture get the US map.
        return new KeyMap_en_US();
    }
}
