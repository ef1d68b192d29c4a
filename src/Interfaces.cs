/*
 * Declares the public contracts for a clipboard, a player driven by AudioAction values and a byte
 * source read at offsets, with their longer operations exposed as awaitable tasks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ExplorerNative;

public interface IConnectClipboard
{
    ClipState Current { get; }
    Task<ClipState> WaitAsync(long since, TimeSpan timeout, CancellationToken token);
    byte[] Png();
    Task<long> SetTextAsync(string text);
    Task<long> SetImageAsync(byte[] image);
    Task<long> SetFilesAsync(IReadOnlyList<string> paths);
}

public interface IConnectPlayer
{
    ConnectPlayerState State();
    Task<ConnectPlayerState> RunAsync(AudioAction action, CancellationToken token);
    Task<bool> PlayFileAsync(string path, CancellationToken token);
}

/// <summary>
/// Only this interface of the three extends IDisposable.
/// </summary>
public interface IRangeSource : IDisposable
{
    long Length { get; }
    int Streams { get; }
    Task<int> ReadAsync(long offset, Memory<byte> into, CancellationToken token);
}
