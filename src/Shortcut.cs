namespace ExplorerNative;

/// <summary>
/// A key with its modifiers, as the settings write it: "Ctrl+Alt+P", "Win+Shift+Right". Modifiers
/// are RegisterHotKey's MOD_ flags and Key is the virtual-key code; an empty or unreadable text is
/// no shortcut at all.
/// </summary>
public readonly record struct Shortcut(uint Modifiers, uint Key)
{
    public const uint Alt = 0x1, Control = 0x2, Shift = 0x4, Win = 0x8;

    public bool IsAssigned => Key != 0;

    public static Shortcut Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return default;
        uint mods = 0, key = 0;
        foreach (var raw in text.Split('+', StringSplitOptions.TrimEntries))
        {
            var part = raw.ToLowerInvariant();
            switch (part)
            {
                case "ctrl" or "control": mods |= Control; continue;
                case "alt": mods |= Alt; continue;
                case "shift": mods |= Shift; continue;
                case "win" or "windows": mods |= Win; continue;
            }
            // Only one key, and it must be the last part.
            if (key != 0 || part.Length == 0) return default;
            if (part.Length == 1 && char.IsAsciiLetterOrDigit(part[0])) key = char.ToUpperInvariant(part[0]);
            else if (Enum.TryParse(raw, true, out Keys k) && k is not (Keys.None or Keys.Modifiers) && (k & Keys.Modifiers) == 0) key = (uint)k;
            else return default;
        }
        return key == 0 ? default : new Shortcut(mods, key);
    }

    public override string ToString()
    {
        if (!IsAssigned) return "";
        var parts = new List<string>();
        if ((Modifiers & Control) != 0) parts.Add("Ctrl");
        if ((Modifiers & Alt) != 0) parts.Add("Alt");
        if ((Modifiers & Shift) != 0) parts.Add("Shift");
        if ((Modifiers & Win) != 0) parts.Add("Win");
        var k = (Keys)Key;
        // PageDown shares its value with Next, the name Enum.ToString gives it.
        parts.Add(k is >= Keys.D0 and <= Keys.D9 ? ((char)Key).ToString() : k == Keys.PageDown ? nameof(Keys.PageDown) : k.ToString());
        return string.Join("+", parts);
    }
}
