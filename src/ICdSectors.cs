/*
 * Declares a disposable contract that reads a run of sectors into a buffer.
 */
using System;

namespace ExplorerNative;

interface ICdSectors : IDisposable
{
    bool Read(long first, int count, byte[] into);
}
