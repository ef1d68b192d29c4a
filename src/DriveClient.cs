namespace ExplorerNative;

/// <summary>
/// Google Drive's files, changes and trash, asked over HTTP. Answers that come gzipped are
/// unpacked here.
/// </summary>
internal sealed class DriveClient
{
    static long _gzipAnswers;

    /// <summary>How many answers have come gzipped since the start, over every client.</summary>
    public static long GzipAnswers => Interlocked.Read(ref _gzipAnswers);

    /// <summary>The bookmark in the change log from which later changes are read.</summary>
    public Task<string> ChangesStartToken(string? driveId, CancellationToken token) =>
        throw new NotImplementedException("Google Drive");

    /// <summary>The id My Drive's root goes by.</summary>
    public Task<string> RootId(CancellationToken token) =>
        throw new NotImplementedException("Google Drive");

    /// <summary>Every item of a drive, as the size index needs it; null driveId is My Drive.</summary>
    public Task<List<DriveSizeItem>> ListForSizes(string? driveId, CancellationToken token) =>
        throw new NotImplementedException("Google Drive");

    /// <summary>What Drive says about one item now; null when it is gone or in the trash.</summary>
    public Task<DriveFound?> FileNow(string id, CancellationToken token) =>
        throw new NotImplementedException("Google Drive");

    /// <summary>Puts one item in Drive's trash.</summary>
    public Task Trash(string id, CancellationToken token) =>
        throw new NotImplementedException("Google Drive");

    /// <summary>Drive answered with a status that is not success.</summary>
    public sealed class DriveStatusException : Exception
    {
        /// <summary>The HTTP status; zero when there was no answer.</summary>
        public int Status { get; }

        /// <summary>Google's own word for it, the first error's reason, such as "rateLimitExceeded".</summary>
        public string Reason { get; }

        /// <summary>Whether asking again later may work.</summary>
        public bool Transient { get; }

        public DriveStatusException(int status, string reason, bool transient, string message)
            : base(message)
        {
            Status = status;
            Reason = reason;
            Transient = transient;
        }
    }

    /// <summary>
    /// A request that changes something was cut off, so whether Drive carried it out is not known.
    /// </summary>
    public sealed class UnknownIfLandedException : Exception
    {
        public UnknownIfLandedException(string message, Exception? inner = null) : base(message, inner) { }

        /// <summary>Whether the error, or any error inside it, is one of these.</summary>
        public static bool In(Exception error)
        {
            for (Exception? e = error; e != null; e = e.InnerException)
                if (e is UnknownIfLandedException) return true;
            return false;
        }
    }
}
