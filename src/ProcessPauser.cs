using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ExplorerNative;

/// <summary>Freezes another program while a transfer is paused and lets it run again on
/// resume, when it is replaced or released, and when this process exits.
/// NtSuspendProcess has no Win32 wrapper, so it is bound from ntdll here.</summary>
internal sealed class ProcessPauser : IDisposable
{
    private readonly TransferPause? _pause;
    private readonly object _gate = new();
    private Process? _process;
    private bool _suspended;

    [DllImport("ntdll.dll")]
    private static extern int NtSuspendProcess(nint processHandle);

    [DllImport("ntdll.dll")]
    private static extern int NtResumeProcess(nint processHandle);

    public ProcessPauser(TransferPause? pause)
    {
        _pause = pause;
        // Without a pause nothing is subscribed, and Set and Dispose do nothing.
        if (pause is null) return;
        pause.Changed += Follow;
        // On exit a frozen program is resumed rather than left suspended after this process ends.
        System.AppDomain.CurrentDomain.ProcessExit += Released;
    }

    public void Set(Process? process)
    {
        if (_pause is null) return;
        lock (_gate)
        {
            // A program left frozen would hold its files open for good, so the one
            // being let go is resumed before the next one is taken on.
            if (_process is not null && _suspended) Apply(_process, false);
            // The new process has not been suspended by this instance, whatever state the old one
            // was in.
            _suspended = false;
            _process = process;
            Sync();
        }
    }

    private void Follow(bool paused)
    {
        // The argument is ignored and the current state is read under the lock, so events that
        // arrive out of order still settle on the right state.
        lock (_gate) Sync();
    }

    private void Sync()
    {
        if (_process is null || _pause is null) return;
        bool want = _pause.IsPaused;
        if (want == _suspended) return;
        // _suspended only changes when the call succeeded, so a failed switch is tried again on
        // the next change.
        if (Apply(_process, want)) _suspended = want;
    }

    private void Released(object? sender, System.EventArgs e) { Set(null); }

    public void Dispose()
    {
        if (_pause is null) return;
        _pause.Changed -= Follow;
        System.AppDomain.CurrentDomain.ProcessExit -= Released;
        Set(null);
    }

    private static bool Apply(Process process, bool suspend)
    {
        try
        {
            if (process.HasExited) return false;
            nint handle = process.Handle;
            // The result is an NTSTATUS, and any non-negative value means success.
            return (suspend ? NtSuspendProcess(handle) : NtResumeProcess(handle)) >= 0;
        }
        catch { return false; }
    }
}
