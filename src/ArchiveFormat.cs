namespace ExplorerNative;

public sealed record ArchiveFormat(
    string Id,
    string Name,
    string Extension,
    string[] Extensions,
    bool CanCreate,
    ArchiveEngineKind Engine,
    bool SingleFile = false,
    bool CanExtract = true);

/// <summary>
/// The passwords given to open archives, in memory only, in no file. A person should not be
/// asked again for a password they have already been given this session, and a wrong one is
/// taught the same way rather than stored against the archive.
/// </summary>
public static class ArchivePasswords
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _known = new(StringComparer.OrdinalIgnoreCase);
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, object> _gates = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gives the person one question for an archive, however many places at once need the
    /// password. The second is told the first one's answer, because a list, a properties
    /// read and a double click can all meet a locked archive in the same instant, and a
    /// person typing three times for one archive is not unlocking it three times.
    /// </summary>
    public static string Next(string archivePath, string tried)
    {
        // A tried password equal to the stored one was wrong, so it is dropped. If another caller
        // has already stored a different answer, that answer is kept.
        if (tried is not null && Known(archivePath) == tried)
        {
            Forget(archivePath);
        }

        // The asker is read once, so a change made by another thread cannot null it between the
        // check and the call.
        var ask = Asker;
        if (ask is null)
        {
            return null;
        }

        // There is one gate per full path, so callers for the same archive take turns while other
        // archives are not held up.
        var gate = _gates.GetOrAdd(Key(archivePath), _ => new object());
        lock (gate)
        {
            // The answer the one waiting here has just been given.
            var answered = Known(archivePath);
            // Inside the gate, a stored answer that differs from the failed one came from a caller
            // who asked while this one waited, so it is reused without asking again.
            if (answered is not null && answered != tried)
            {
                return answered;
            }

            // True makes the asker use the retry wording.
            var password = ask(archivePath, tried is not null);
            if (password is null)
            {
                throw new Declined();
            }

            Remember(archivePath, password);
            return password;
        }
    }

    /// <summary>Cancelling the box is not a wrong password; the attempt is over, not wrong.</summary>
    public sealed class Declined : OperationCanceledException
    {
        public Declined()
            : base("No password was given")
        {
        }
    }

    /// <summary>Asked for the password itself, and for it to be typed again when the one
    /// tried is wrong. Null cancels the attempt.</summary>
    public static Func<string, bool, string> Asker { get; set; }

    /// <summary>
    /// If the path cannot be made full, the raw path is the key. Both maps ignore case.
    /// </summary>
    private static string Key(string archivePath)
    {
        try
        {
            return Path.GetFullPath(archivePath);
        }
        catch
        {
            return archivePath;
        }
    }

    public static string Known(string archivePath)
        => _known.TryGetValue(Key(archivePath), out var password) ? password : null;

    public static void Remember(string archivePath, string password) =>
        _known[Key(archivePath)] = password;

    public static void Forget(string archivePath) =>
        _known.TryRemove(Key(archivePath), out _);

    internal static void ForgetAll() => _known.Clear();

    /// <summary>The sentences for asking, and for asking again when the password was wrong.</summary>
    public static string Question(string archivePath) =>
        Path.GetFileName(archivePath) + " needs a password";

    public static string WrongSaid(string archivePath) =>
        "That password is not right for " + Path.GetFileName(archivePath) + ". Type it again";
}
