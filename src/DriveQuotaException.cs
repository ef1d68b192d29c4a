namespace ExplorerNative;

/// <summary>Drive refused for a quota: the storage is full, or too much was asked today.</summary>
internal sealed class DriveQuotaException : Exception
{
    /// <summary>True for a quota that lifts by itself after a wait; false for one that needs room made.</summary>
    public bool ResetsOnItsOwn { get; }

    public DriveQuotaException(string message, bool resetsOnItsOwn) : base(message)
    {
        ResetsOnItsOwn = resetsOnItsOwn;
    }
}
