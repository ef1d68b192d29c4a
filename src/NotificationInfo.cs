namespace ExplorerNative;

/// <summary>One kind of thing the program says: its id, what it is about, and whether it is spoken.</summary>
public sealed record NotificationInfo(string Id, string About, bool Spoken = true);
