using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ExplorerNative;

// Named commands the app can be asked to run: the menu, the program and other parts register them
// one by one as they are built, and a request like `--do copy-path [file]` is looked up here by name.
// A command's name is its title with the `&` accelerator and any tabbed shortcut text removed,
// lower-cased, and with runs of other characters turned into single hyphens.
static class Commands
{
    public const string Prefix = "<do>"; // the mark a carried request starts with
    const char Separator = '\x1F'; // a character nobody types, so splitting a carried request is unambiguous
    public const string ListName = "list"; // the reserved name that lists the commands
    public const string SaidMark = "\x2";
    const string ReplyStart = "ExplorerNative-reply-";

    // `--do <name> [args...]` runs a command by name; `--commands` lists them.
    public const string DoSwitch = "--do";
    public const string ListSwitch = "--commands";

    // One registered command: its name, what it says of itself, what it runs, whether it needs a window,
    // and whether it acts on the selected items.
    public sealed record Command(string Id, string Does, Action<string[]> Run, bool NeedsWindow, bool ActsOnItems);

    // Thrown by a command to give its answer as a sentence; Refused marks an answer that declines the request.
    public sealed class Answer : Exception
    {
        public bool Refused { get; }

        public Answer(string sentence, bool refused = false) : base(sentence)
        {
            Refused = refused;
        }
    }

    // Every registered command, keyed by name without regard to case. Access is guarded by locking this dictionary.
    static readonly Dictionary<string, Command> _all = new(StringComparer.OrdinalIgnoreCase);

    // The name for a menu title: text after a tab is dropped, `&` is skipped, letters and digits are
    // lower-cased and any run of other characters between them becomes one hyphen.
    public static string IdFor(string text)
    {
        int tab = text.IndexOf('\t');
        if (tab >= 0)
        {
            text = text[..tab];
        }
        var s = new StringBuilder(text.Length);
        bool needsSeparator = false;
        foreach (char c in text)
        {
            // Skipped without marking a break, so "Sa&ve" still gives "save".
            if (c == '&')
            {
                continue;
            }
            if (char.IsLetterOrDigit(c))
            {
                // A hyphen goes in only between letters or digits, so leading and trailing
                // punctuation adds none: "&Copy Path...\tCtrl+C" gives "copy-path".
                if (needsSeparator && s.Length > 0)
                {
                    s.Append('-');
                }
                s.Append(char.ToLowerInvariant(c));
                needsSeparator = false;
            }
            else
            {
                needsSeparator = true;
            }
        }
        return s.ToString();
    }

    // The name for an audio action: its enum name lower-cased with a hyphen before each inner capital,
    // so `PlaySkipBack` becomes "play-skip-back".
    public static string IdFor(AudioAction action)
    {
        string name = action.ToString();
        var sb = new StringBuilder(name.Length + 4);
        for (int i = 0; i < name.Length; i++)
        {
            // Every capital after the first gets a hyphen, so consecutive capitals are split one
            // by one.
            if (i > 0 && char.IsUpper(name[i]))
            {
                sb.Append('-');
            }
            sb.Append(char.ToLowerInvariant(name[i]));
        }
        return sb.ToString();
    }

    // A title's readable text: everything before a tab, without accelerators or ellipses.
    public static string Plain(string text)
    {
        int tab = text.IndexOf('\t');
        if (tab >= 0)
        {
            text = text[..tab];
        }
        return text.Replace("&", "").Replace("…", "").Replace("...", "").Trim();
    }

    // Registers one command. Returns false for an empty id, for the reserved `list` name, and for an id
    // already registered unless `replace` is set; returns true when the command was stored.
    public static bool Register(string id, string does, Action<string[]> run, bool window, bool items = false, bool replace = false)
    {
        if (string.IsNullOrEmpty(id) || id == ListName)
        {
            return false;
        }
        lock (_all)
        {
            if (!replace && _all.ContainsKey(id))
            {
                return false;
            }
            _all[id] = new Command(id, does, run, window, items);
            return true;
        }
    }

    // Registers a menu item under the name and text derived from its title.
    public static void RegisterMenu(string text, Action action)
    {
        // Menu items always need a window and act on the selection; a second item with the same
        // derived name is not stored.
        Register(IdFor(text), Plain(text), _ => action(), true, true);
    }

    // Forgets every command that needs a window.
    public static void ForgetWindow()
    {
        lock (_all)
        {
            // The names are copied first because removing from the dictionary while enumerating
            // its values would throw.
            foreach (string id in _all.Values.Where(c => c.NeedsWindow).Select(c => c.Id).ToList())
            {
                _all.Remove(id);
            }
        }
    }

    public static bool Has(string id)
    {
        lock (_all)
        {
            return _all.ContainsKey(id);
        }
    }

    public static Command? Find(string name)
    {
        lock (_all)
        {
            // The given name is normalised first, so "Copy Path" finds "copy-path".
            return _all.TryGetValue(IdFor(name), out var c) ? c : null;
        }
    }

    public static IReadOnlyList<Command> All
    {
        // A sorted copy, so callers can enumerate it outside the lock.
        get { lock (_all) return _all.Values.OrderBy(c => c.Id, StringComparer.Ordinal).ToList(); }
    }

    // Up to eight command names that share a word longer than two letters with the given name.
    public static IReadOnlyList<string> Near(string name)
    {
        // Words of two letters or fewer are left out so short pieces do not match nearly every
        // name; a name with no longer word gives no matches.
        var words = IdFor(name).Split('-', StringSplitOptions.RemoveEmptyEntries).Where(w => w.Length > 2).ToArray();
        // Matching is by substring, and the first eight in ordinal order are kept.
        return All.Where(c => words.Any(w => c.Id.Contains(w, StringComparison.Ordinal))).Select(c => c.Id).Take(8).ToList();
    }

    // The answer to `--commands` and `list`: usage lines, then one line per command with its name and
    // what it does, padded so the second column lines up.
    public static string List()
    {
        IReadOnlyList<Command> commands = All;
        // An empty registry gives width 0, so only the usage lines are printed.
        int width = commands.Count == 0 ? 0 : commands.Max(c => c.Id.Length);
        const int Cap = 40; // the widest padding used for the name column

        var sb = new StringBuilder();
        sb.AppendLine("Run one with: ExplorerNative --do <command> [file or folder ...]");
        sb.AppendLine("Files or folders after a command that works on a selection are gone to and selected first.");
        sb.AppendLine();
        foreach (Command c in commands)
        {
            // Names longer than the cap are not padded and push their text to the right.
            sb.Append(c.Id.PadRight(Math.Min(Cap, width))).Append("  ").AppendLine(c.Does);
        }
        return sb.ToString().TrimEnd();
    }

    // The carried form of a request: the prefix, then the reply path, the name and the arguments,
    // joined by the separator.
    public static bool Is(string request) => request.StartsWith(Prefix, StringComparison.Ordinal);

    public static string Encode(string name, IEnumerable<string> arguments, string? replyPath) =>
        Prefix + string.Join(Separator,
            new[] { replyPath ?? "", name }.Concat(arguments).Select(part => part.Replace(Separator, ' ').Replace('\r', ' ').Replace('\n', ' ')));

    // False when the request lacks the prefix or carries no name.
    public static bool TryDecode(string request, out string name, out string[] arguments, out string? replyPath)
    {
        name = "";
        arguments = [];
        replyPath = null;
        if (!Is(request))
        {
            return false;
        }
        string[] parts = request[Prefix.Length..].Split(Separator);
        if (parts.Length < 2 || parts[1].Trim().Length == 0) // [0] is the reply path, [1] the name
        {
            return false;
        }
        // An empty reply path means no reply is asked for.
        replyPath = parts[0].Length == 0 ? null : parts[0];
        name = parts[1].Trim();
        // Arguments are kept untrimmed; only the name is trimmed.
        arguments = parts.Skip(2).ToArray();
        return true;
    }

    // A fresh reply file path in the temp directory: the reply prefix, 32 hex characters and ".txt".
    public static string NewReplyPath() =>
        Path.Combine(Path.GetTempPath(), ReplyStart + Guid.NewGuid().ToString("N") + ".txt");

    // True only for a path of NewReplyPath's shape, directly in the temp directory, that does not exist yet.
    public static bool IsReplyPath(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }
        try
        {
            string full = Path.GetFullPath(path);
            string file = Path.GetFileName(full);
            // Both sides drop a trailing backslash, since the temp path ends with one and a
            // directory name does not.
            return string.Equals(Path.GetDirectoryName(full)?.TrimEnd('\\'), Path.GetTempPath().TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                && file.StartsWith(ReplyStart, StringComparison.Ordinal)
                && file.EndsWith(".txt", StringComparison.Ordinal)
                && file.Length == ReplyStart.Length + 32 + 4
                && !File.Exists(full);
        }
        catch
        {
            return false;
        }
    }

    // Writes an answer to a reply path: first to `path + ".part"`, then moved into place, so a waiting
    // caller never sees a half-written file. Paths that are not reply paths are ignored.
    public static void WriteReply(string path, string answer)
    {
        if (!IsReplyPath(path))
        {
            return;
        }
        try
        {
            string temp = path + ".part";
            // UTF-8 without a byte order mark, so the file holds only the answer's bytes.
            File.WriteAllText(temp, answer, new UTF8Encoding(false));
            // With overwrite off, a file that appeared at the path in the meantime makes the move
            // fail, and the answer is dropped rather than replacing that file.
            File.Move(temp, path, overwrite: false);
        }
        catch
        {
            // No answer to give — the caller is left to its own default.
        }
    }

    // `--commands` gives `list`; `--do` gives the next word as the name and the rest as arguments
    // (without any `--quiet`), or `list` when nothing follows; otherwise null.
    public static (string name, string[] arguments)? FromArguments(IReadOnlyList<string> args)
    {
        // The first of the two switches found from the left wins; words before it are ignored.
        for (int i = 0; i < args.Count; i++)
        {
            string word = args[i].Trim();
            if (word.Equals(ListSwitch, StringComparison.OrdinalIgnoreCase))
            {
                return (ListName, []);
            }
            if (!word.Equals(DoSwitch, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // `--quiet` is removed wherever it falls after `--do`, including where the name would
            // be; the kept words are not trimmed.
            string[] words = [.. args.Skip(i + 1).Where(r => !r.Trim().Equals("--quiet", StringComparison.OrdinalIgnoreCase))];
            return words.Length == 0 ? (ListName, []) : (words[0], words.Skip(1).ToArray());
        }
        return null;
    }
}
