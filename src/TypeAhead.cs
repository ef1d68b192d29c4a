using System.Globalization;
using System.Text;

namespace ExplorerNative;

/// <summary>
/// The matching half of type-ahead (<see cref="TypeAheadBuffer"/> is the typing half): names and
/// typed letters are folded alike, so "e" finds "école" and a straight quote finds a curly one,
/// and the next row starting with what was typed is found from the focused row on.
/// </summary>
internal static class TypeAhead
{
    /// <summary>
    /// Text with accents, compatibility forms (full-width letters, ligatures) and typographic
    /// quotes and dashes reduced to their plain letters. Case is kept: matching ignores it. Text
    /// made only of ASCII comes back as the very same string, and so does any text folding
    /// leaves as it was.
    /// </summary>
    public static string Fold(string text)
    {
        if (string.IsNullOrEmpty(text) || !text.AsSpan().ContainsAnyExceptInRange('\0', '\u007f')) return text;

        string decomposed;
        try { decomposed = text.Normalize(NormalizationForm.FormKD); }
        catch (ArgumentException) { decomposed = text; } // a lone surrogate can't be normalised
        var folded = new StringBuilder(decomposed.Length);
        foreach (char c in decomposed)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(c);
            if (category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark
                or UnicodeCategory.EnclosingMark)
                continue;
            switch (c)
            {
                case '\u2018' or '\u2019' or '\u201A' or '\u201B' or '\u2032': folded.Append('\''); break;
                case '\u201C' or '\u201D' or '\u201E' or '\u201F' or '\u2033': folded.Append('"'); break;
                case >= '\u2010' and <= '\u2015' or '\u2212': folded.Append('-'); break;
                case '\u00DF': folded.Append("ss"); break;
                case '\u00E6': folded.Append("ae"); break;
                case '\u00C6': folded.Append("AE"); break;
                case '\u0153': folded.Append("oe"); break;
                case '\u0152': folded.Append("OE"); break;
                case '\u00F8': folded.Append('o'); break;
                case '\u00D8': folded.Append('O'); break;
                case '\u0111': folded.Append('d'); break;
                case '\u0110': folded.Append('D'); break;
                case '\u0142': folded.Append('l'); break;
                case '\u0141': folded.Append('L'); break;
                default: folded.Append(c); break;
            }
        }

        string result = folded.ToString();
        // Syllables split by the decomposition (Hangul) are put back together; no marks are left
        // for composing to bring back.
        try { result = result.Normalize(NormalizationForm.FormC); }
        catch (ArgumentException) { }
        return string.Equals(result, text, StringComparison.Ordinal) ? text : result;
    }

    /// <summary>
    /// The row whose folded name starts with what was typed, searching forward from
    /// <paramref name="from"/> and round past the end; -1 when none does. One letter, or the same
    /// letter typed again and again, moves on to the next row starting with it, so repeating a
    /// letter cycles through its rows; longer text may stay on the focused row while it still
    /// matches. <paramref name="from"/> is -1 when no row is focused.
    /// </summary>
    public static int FindFolded(int count, Func<int, ReadOnlySpan<char>> nameAt, string typed, int from)
    {
        if (count <= 0 || string.IsNullOrEmpty(typed)) return -1;
        string wanted = Fold(typed);
        if (wanted.Length == 0) return -1;

        bool oneLetter = true;
        for (int i = 1; i < wanted.Length && oneLetter; i++)
            oneLetter = char.ToUpperInvariant(wanted[i]) == char.ToUpperInvariant(wanted[0]);
        if (oneLetter) wanted = wanted[..1];

        int start = oneLetter ? from + 1 : Math.Max(from, 0);
        start = (int)((uint)start % (uint)count);
        for (int step = 0; step < count; step++)
        {
            int index = start + step;
            if (index >= count) index -= count;
            if (nameAt(index).StartsWith(wanted, StringComparison.OrdinalIgnoreCase)) return index;
        }
        return -1;
    }
}
