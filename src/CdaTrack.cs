using System.Buffers.Binary;

namespace ExplorerNative;

/// <summary>One track in a <see cref="CdaFile"/>'s table of contents.</summary>
internal readonly record struct CdaTrack(int Number, long FirstSector, long SectorCount);
