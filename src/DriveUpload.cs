namespace ExplorerNative;

/// <summary>
/// Files and folders from the PC sent up to a Drive folder through the API, with the paste's
/// choice for names already there. A move removes each original once it is up.
/// </summary>
internal sealed class DriveUpload
{
    private readonly GoogleDrive _drive;
    private readonly string _destination;
    private readonly bool _move;
    private readonly PasteConflictPolicy _conflicts;
    private readonly Action<UploadTally> _report;
    private readonly List<string> _errors = new();

    public DriveUpload(GoogleDrive drive, string destination, bool move, PasteConflictPolicy conflicts,
        Action<UploadTally> report)
    {
        _drive = drive;
        _destination = destination;
        _move = move;
        _conflicts = conflicts;
        _report = report;
    }

    /// <summary>The switch the upload waits on while paused.</summary>
    public TransferPause? Pause { get; set; }

    /// <summary>Files that went up.</summary>
    public int FilesUploaded { get; private set; }

    /// <summary>One line for each item that could not go up.</summary>
    public IReadOnlyList<string> Errors => _errors;

    /// <summary>What became of names that were already there.</summary>
    public ConflictOutcomes Collisions { get; private set; } = ConflictOutcomes.None;

    /// <summary>Walks the chosen paths into the files to send and the folders to make.</summary>
    public static UploadWork Survey(string[] paths) => throw new NotImplementedException("Google Drive");

    /// <summary>Sends the work up, reporting as it goes.</summary>
    public Task Run(UploadWork work, CancellationToken token) => throw new NotImplementedException("Google Drive");
}
