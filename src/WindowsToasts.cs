using System;
using System.Collections.Generic;
using System.Linq;

namespace ExplorerNative;

/// <summary>
/// The system Notification Centre, as an opt-in. The overlay already says things, but only while
/// it's on screen, and only audibly; this lets the same sentences land where people look anyway.
///
/// Which ones: a set of ids, stored in Settings.WindowsNotifications, roughly one per kind of
/// thing that was said. Off when the setting is empty, and individually switchable.
/// </summary>
internal static class WindowsToasts
{
    private static readonly object Gate = new();
    private static HashSet<string> _parsed = new(StringComparer.OrdinalIgnoreCase);
    private static string? _parsedText;

    /// <summary>
    /// Delivery is the shell's business, not ours: assigned elsewhere, and handed a title and the text.
    /// </summary>
    internal static Action<string, string>? Show { get; set; }

    /// <summary>
    /// Settings.WindowsNotifications, broken up so the one place that reads it can't disagree with
    /// the one place that writes it. Tolerant about stray semicolons and spaces.
    /// </summary>
    public static HashSet<string> Parse(string? text)
    {
        // For example, "a; ;B;a" becomes {a, B}. Blanks and repeats drop out, and ids compare
        // case-insensitively.
        return new HashSet<string>(
            (text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0),
            StringComparer.OrdinalIgnoreCase);
    }

    public static string Format(IEnumerable<string> ids)
    {
        // Duplicates are removed and ids sorted, so the same set always writes the same string.
        // For example, b, A, a becomes "A;b".
        return string.Join(";", ids.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s, StringComparer.OrdinalIgnoreCase));
    }

    public static bool IsOn(string id, Settings settings)
    {
        string text = settings.WindowsNotifications ?? "";
        // An empty setting means everything is off, without touching the cache.
        if (text.Length == 0) return false;
        // Cached against the string itself, so the setting is split once per edit rather than once
        // per toast, while still noticing when the settings are rebuilt.
        lock (Gate)
        {
            // The reference check is the fast path. String equality catches a rebuilt Settings
            // with identical text, so it isn't parsed again. The lock keeps _parsed and
            // _parsedText changing together.
            if (!ReferenceEquals(text, _parsedText) && text != _parsedText) { _parsed = Parse(text); _parsedText = text; }
            return _parsed.Contains(id);
        }
    }

    public static void Raise(string id, string message, Settings settings)
    {
        try
        {
            // With nothing assigned to Show, toasts are silently skipped.
            if (Show == null || string.IsNullOrWhiteSpace(message) || !IsOn(id, settings)) return;
            // The title is left empty, and only the spoken sentence is sent.
            Show("", message.Trim());
        }
        catch
        {
            // A toast is decoration. One that fails to appear shouldn't be able to break what it
            // was announcing.
        }
    }
}
