/*
 * A mutable record for one music entry; its public fields default to empty strings, zero, false or
 * -1.
 */
using System.Net.Http;
using System.Text.Json;

namespace ExplorerNative;

internal sealed class AppleMusicItem
{
    public string Kind = "";
    public string Id = "";
    public string Name = "";
    public string Subtitle = "";
    /// <summary>
    /// Computed on each read by an ordinal, case-sensitive comparison, so a Kind of "Song" gives
    /// false.
    /// </summary>
    public bool IsSong => Kind == "song";
    public string CatalogId = "";
    public bool IsLibrary;
    public string ListPath = "";
    public string AlbumName = "";
    public string ReleaseDate = "";
    public string DateAdded = "";
    public string LastModified = "";
    /// <summary>
    /// Starting at -1 keeps an unset rank apart from a rank of 0.
    /// </summary>
    public int AddedRank = -1;
    public long DurationMs;
    public bool IsLive;
    public int TrackNumber;
    public int DiscNumber;
    public bool CanEdit;
}
