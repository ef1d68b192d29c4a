namespace ExplorerNative;

/// <summary>
/// An audio CD's table of contents, and the .cda files Windows shows for its tracks.
/// Nothing calls it yet; its members come with CD playback.
/// </summary>
internal sealed class CdaFile
{
}
