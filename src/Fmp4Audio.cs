namespace ExplorerNative;

/// <summary>
/// The sound in fragmented MP4 segments (HLS with an init section), handed on as bare MP3
/// frames or ADTS AAC frames.
/// </summary>
internal sealed class Fmp4Audio
{
    /// <summary>Reads the init section: which track is the sound, and its codec.</summary>
    public Fmp4Audio(byte[] init) => throw new NotImplementedException("Audio playback");

    /// <summary>Mp3 or Aac when the sound is one of those; anything else can't be played.</summary>
    public RadioStream.SoundKind Kind { get; }

    /// <summary>Writes the sound in one media segment to soundOut.</summary>
    public void Feed(byte[] segment, Stream soundOut) => throw new NotImplementedException("Audio playback");
}
