using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ExplorerNative;

/// <summary>
/// Reads and changes one setting at a time, from a terminal, without opening the Settings window.
/// </summary>
/// <remarks>
/// `ExplorerNative --do setting auto-backup` prints what automatic backups are set to.
/// `ExplorerNative --do setting auto-backup off` changes that one setting. Nothing else moves.
///
/// The settings are not listed one by one anywhere. They are the public settable properties of
/// <see cref="Settings"/>, found with reflection, so a setting added to that class is available
/// here and appears in <c>--do settings</c> without any change in this file. The names a person
/// types are the property names with the dashes between words.
///
/// Numbers are clipped into the range the app would settle for. Passwords, sign-in details and
/// keys are written without saying what they are: they are shown as set or not set.
/// </remarks>
internal static class SettingCommands
{
    // what a setting can hold on a single line.
    private static bool IsPlain(Type type) => type == typeof(bool) || type == typeof(int)
        || type == typeof(long) || type == typeof(double) || type == typeof(string) || type.IsEnum;

    /// <summary>True for the settings whose value is put out of the way rather than printed.</summary>
    public static bool IsSecret(string name) =>
        name.Contains("Password", StringComparison.Ordinal) || name.Contains("Token", StringComparison.Ordinal)
        || name.Contains("Secret", StringComparison.Ordinal) || name.Contains("ApiKey", StringComparison.Ordinal)
        || name.EndsWith("Key", StringComparison.Ordinal) && name.StartsWith("Ai", StringComparison.Ordinal)
        || name == "ConnectCode";

    // the way the name is written for a person: AutoBackup is auto-backup.
    public static string Dashed(string name)
    {
        var s = new StringBuilder(name.Length + 6);
        for (int i = 0; i < name.Length; i++)
        {
            // A dash goes only where a capital follows a non-capital, so runs of capitals stay
            // together. SftpServerHostKey becomes sftp-server-host-key, and FTPHost becomes
            // ftphost.
            if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1])) s.Append('-');
            s.Append(char.ToLowerInvariant(name[i]));
        }
        return s.ToString();
    }

    // reduce a name to letters and digits, lower case, so "Auto backup", "auto-backup" and
    // "AutoBackup" all reach the same property.
    private static string Bare(string name) => new(name.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>The setting a typed name means, or nothing when no setting has it.</summary>
    public static PropertyInfo? Find(string name)
    {
        var wanted = Bare(name);
        // A name made only of spaces or punctuation reduces to nothing and is treated as no
        // setting.
        if (wanted.Length == 0) return null;
        // Matching ignores case, spaces and punctuation. If two properties reduce to the same
        // letters, the first in name order wins.
        return All.FirstOrDefault(p => Bare(p.Name) == wanted);
    }

    /// <summary>What the current value is, written for a terminal. Secrets are never written.</summary>
    public static string Shown(PropertyInfo setting, Settings from)
    {
        var value = setting.GetValue(from);
        // The secret check comes before the type switch. Any secret that is not a non-empty
        // string, including null or a non-string value, shows as "not set".
        if (IsSecret(setting.Name)) return value is string s && s.Length > 0 ? "set" : "not set";
        return value switch
        {
            null => "",
            bool b => b ? "yes" : "no",
            double d => d.ToString("0.###", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),   // ints, longs, enums
            _ => value.ToString() ?? "",
        };
    }

    /// <summary>Every setting with its value, one per line, for <c>--do settings</c>.</summary>
    public static string List(Settings from)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Read one with: ExplorerNative --do setting <name>. Change one with: ExplorerNative --do setting <name> <value>.");
        sb.AppendLine("Passwords, sign-ins and keys are shown only as set or not set.");
        sb.AppendLine();
        foreach (var setting in All)
            sb.Append(Dashed(setting.Name)).Append(" = ").AppendLine(Shown(setting, from));
        // Removes the line break after the last setting.
        return sb.ToString().TrimEnd();
    }

    /// <summary>One setting and its value, for <c>--do setting &lt;name&gt;</c>.</summary>
    public static string Read(Settings from, string name)
    {
        var setting = Find(name);
        if (setting is null) return NotASetting(name);
        return Dashed(setting.Name) + " is " + Shown(setting, from);
    }

    /// <remarks>
    /// Names that do not exist are refused, and up to eight existing names that share words with
    /// the typed one are offered, because most refusals are a near miss rather than a wrong thing to try.
    /// </remarks>
    private static string NotASetting(string name)
    {
        // Spaces are removed first so "Auto Backup" splits on its capitals into auto and backup.
        // Words of two letters or fewer are dropped because they would match too widely.
        var words = Dashed(name.Replace(" ", "")).Split('-', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length > 2).ToArray();
        // Candidates are ranked by how many typed words match whole dashed words of the name,
        // ignoring case. Ties are broken by name, so the same typo always gets the same
        // suggestions.
        var close = All.Select(p => Dashed(p.Name))
            .Select(n => (name: n, hits: words.Count(w => n.Split('-').Contains(w, StringComparer.OrdinalIgnoreCase))))
            .Where(c => c.hits > 0)
            .OrderByDescending(c => c.hits).ThenBy(c => c.name, StringComparer.Ordinal)
            .Take(8).Select(c => c.name).ToList();
        return "\"" + name + "\" is not a setting." + (close.Count > 0
            ? " Close to it: " + string.Join(", ", close) + "." : "")
            + " Run ExplorerNative --do settings for the whole list.";
    }

    /// <summary>
    /// Change one setting and return the settings to keep, or <c>null</c> with the reason why not.
    /// </summary>
    /// <remarks>
    /// The value the app would settle for is used when the one asked for is not allowed, and what
    /// it is set to now is what is said back.
    /// </remarks>
    public static Settings? Change(Settings live, string name, string typed, out string refusal, out string said)
    {
        // Both out values are set before any return, since every path must assign them.
        refusal = said = "";
        var setting = Find(name);
        if (setting is null) { refusal = NotASetting(name); return null; }

        object? value;
        var type = setting.PropertyType;
        var text = typed.Trim();
        if (type == typeof(bool))
        {
            // Besides yes and no, on, off, true, false, 1 and 0 are accepted, in any case.
            switch (text.ToLowerInvariant())
            {
                case "yes" or "on" or "true" or "1": value = true; break;
                case "off" or "no" or "false" or "0": value = false; break;
                default: refusal = Dashed(setting.Name) + " is yes or no."; return null;
            }
        }
        else if (type == typeof(int))
        {
            // An out-of-range number fails to parse and is refused, not wrapped. A sign and
            // surrounding spaces are allowed, but thousands separators are not.
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
            { refusal = Dashed(setting.Name) + " is a whole number."; return null; }
            value = n;
        }
        else if (type == typeof(long))
        {
            if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
            { refusal = Dashed(setting.Name) + " is a whole number."; return null; }
            value = n;
        }
        else if (type == typeof(double))
        {
            // NaN and Infinity parse in the invariant culture, so they are refused here
            // separately.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) || !double.IsFinite(n))
            { refusal = Dashed(setting.Name) + " is a number."; return null; }
            value = n;
        }
        else if (type.IsEnum)
        {
            var names = Enum.GetNames(type);
            // Enum names are matched loosely, in the same way as setting names.
            var match = names.FirstOrDefault(n => Bare(n) == Bare(text));
            if (match is null)
            { refusal = Dashed(setting.Name) + " is one of: " + string.Join(", ", names.Select(Dashed)) + "."; return null; }
            value = Enum.Parse(type, match);
        }
        else value = typed;      // a name, an address, a folder, or the text of a setting

        Settings settings;
        try
        {
            // The change goes onto a copy. If SetValue or Validated throws, the live settings are
            // left as they were and null is returned.
            settings = live.Clone();
            setting.SetValue(settings, value);
            // Validated may replace the copy with a corrected one. Only its result is returned and
            // shown.
            settings = settings.Validated();
        }
        catch (Exception e) { refusal = Dashed(setting.Name) + " could not be changed: " + e.Message; return null; }

        said = Dashed(setting.Name) + " is now " + Shown(setting, settings);
        // say so when being clipped changed what was asked for, but never for a secret
        if (!IsSecret(setting.Name) && value is not string && Shown(setting, settings) != Shown(setting, WithValue(live, setting, value)))
            said += ", the nearest value allowed";
        return settings;
    }

    /// <remarks>
    /// <c>--do setting auto-backup reset</c> puts one thing back the way a new install has it.
    /// </remarks>
    public static Settings? Reset(Settings live, string name, out string refusal, out string said)
    {
        refusal = said = "";
        var setting = Find(name);
        if (setting is null) { refusal = NotASetting(name); return null; }

        Settings settings;
        try
        {
            settings = live.Clone();
            // The default is read from a fresh Settings, so it is whatever a new instance holds.
            setting.SetValue(settings, setting.GetValue(new Settings()));
            settings = settings.Validated();
            // An empty value is written as "empty" so the sentence does not end with "is back to".
            said = Dashed(setting.Name) + " is back to " + (Shown(setting, settings) is { Length: > 0 } back ? back : "empty");
            return settings;
        }
        catch (Exception e) { refusal = Dashed(setting.Name) + " could not be changed: " + e.Message; return null; }
    }

    private static Settings WithValue(Settings live, PropertyInfo setting, object? value)
    {
        var s = live.Clone();
        setting.SetValue(s, value);
        return s;
    }

    // strings that are not settings a person reads or types
    private static readonly HashSet<string> NotOffered = new(StringComparer.Ordinal)
    {
        nameof(Settings.RegisteredExePath), nameof(Settings.FoldersTakenAt),
        nameof(Settings.SftpServerHostKey), nameof(Settings.FtpServerCertificate),
    };

    /// <summary>Every setting the app can hold, with its name, in name order.</summary>
    public static IReadOnlyList<PropertyInfo> All { get; } = typeof(Settings)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
            && IsPlain(p.PropertyType) && p.GetCustomAttribute<System.Text.Json.Serialization.JsonIgnoreAttribute>() is null
            && !NotOffered.Contains(p.Name))
        .OrderBy(p => p.Name, StringComparer.Ordinal)
        .ToList();
}
