using System;
using System.Threading;
using System.Threading.Tasks;

namespace ExplorerNative;

/// <summary>One pause switch for a transfer. The copy and any program working on its
/// files ask the same switch, so pressing pause stops all of them at once.</summary>
public sealed class TransferPause
{
    private readonly object _gate = new();
    private bool _paused;
    /// <summary>
    /// Starts as an already finished task, so the field is never null and WaitAsync has something
    /// to hand out even before the first pause.
    /// </summary>
    private TaskCompletionSource _open = Opened();

    public bool IsPaused
    {
        get { lock (_gate) return _paused; }
    }

    /// <summary>Pauses, unless already paused. Waiters block until the next resume.</summary>
    public void Pause()
    {
        lock (_gate)
        {
            if (_paused) return;
            _paused = true;
            // A finished TaskCompletionSource cannot be reset, so each pause gets a fresh one.
            // Continuations run asynchronously so waiters do not resume inside the thread calling
            // Resume.
            _open = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        // Handlers run outside the lock, so a slow handler does not hold up IsPaused or WaitAsync
        // on other threads.
        Raise(true);
    }

    public void Resume()
    {
        TaskCompletionSource open;
        lock (_gate)
        {
            if (!_paused) return;
            _paused = false;
            // The source is taken under the lock and completed after it. A Pause arriving in
            // between replaces _open without touching this one.
            open = _open;
        }
        open.TrySetResult();
        Raise(false);
    }

    /// <summary>True when this press paused something, so the caller can say of which.</summary>
    public bool Toggle()
    {
        if (IsPaused) { Resume(); return false; }
        Pause();
        return true;
    }

    /// <summary>Raised on every pause (true) and resume (false). A handler that throws is
    /// swallowed, so one bad listener cannot keep the others from hearing of it.</summary>
    public event System.Action<bool>? Changed;

    private void Raise(bool paused)
    {
        var handlers = Changed;
        if (handlers is null) return;
        foreach (var h in handlers.GetInvocationList())
            try { ((System.Action<bool>)h).Invoke(paused); }
            catch { }
    }

    /// <summary>Returns at once while no pause is on. Otherwise waits for the resume;
    /// cancelling during the wait lets the caller stop instead of waiting on forever.</summary>
    public Task WaitAsync(CancellationToken token)
    {
        Task waiting;
        lock (_gate)
        {
            if (!_paused) return Task.CompletedTask;
            waiting = _open.Task;
        }
        // Cancelling throws OperationCanceledException from the returned task only. The shared
        // pause task stays pending for the other waiters.
        return waiting.WaitAsync(token);
    }

    /// <summary>A token that is cancelled by the outer token or by the next pause.</summary>
    public UntilPaused Until(CancellationToken outer)
    {
        return new UntilPaused(this, outer);
    }

    private static TaskCompletionSource Opened()
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        done.SetResult();
        return done;
    }

    /// <summary>How the copy and the programs working on its files find the pause of the
    /// run doing the work, without either of them knowing the other exists. Every task
    /// started from that run inherits this, so they all ask the same switch.</summary>
    internal static readonly AsyncLocal<TransferPause?> Ambient = new();

    /// <summary>Cancels its token when the pause is pressed, or when the outer token is
    /// cancelled. Resuming does not undo that.</summary>
    public sealed class UntilPaused : IDisposable
    {
        private readonly TransferPause _pause;
        private readonly CancellationTokenSource _cts;
        private readonly System.Action<bool> _handler;
        private int _pausedIt;

        internal UntilPaused(TransferPause pause, CancellationToken outer)
        {
            _pause = pause;
            _cts = CancellationTokenSource.CreateLinkedTokenSource(outer);
            _handler = paused =>
            {
                if (!paused) return;
                // The flag is set before Cancel so that cancellation callbacks already see
                // PausedIt as true.
                Interlocked.Exchange(ref _pausedIt, 1);
                // Cancel can throw if callbacks on the token throw or the source is being
                // disposed. Either way the token counts as cancelled by the pause.
                try { _cts.Cancel(); } catch { }
            };
            pause.Changed += _handler;
            // Created while already paused, no Changed event will come, so the token is cancelled
            // at once.
            if (pause.IsPaused) _handler(true);
        }

        public CancellationToken Token
        {
            get { return _cts.Token; }
        }

        /// <summary>Whether a pause is what cancelled the token, so the caller can keep the
        /// file for the resume of the transfer rather than deleting it.</summary>
        public bool PausedIt
        {
            get { return Volatile.Read(ref _pausedIt) == 1; }
        }

        public void Dispose()
        {
            // Unsubscribe first, so no later pause reaches a disposed source.
            _pause.Changed -= _handler;
            _cts.Dispose();
        }
    }
}
