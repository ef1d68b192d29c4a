namespace ExplorerNative;

/// <summary>
/// One snapshot of a transfer in flight, as handed to the progress reporter.
/// </summary>
public sealed record TransferProgress(
    long BytesDone,
    long BytesTotal,
    int ItemsDone,
    int ItemsTotal,
    string CurrentItem,
    double BytesPerSecond,
    TimeSpan Elapsed,
    // Set when the item total above was actually walked out rather than just
    // counted while copying. Until then it is 0, which does not mean "no items"
    // the way it usually does.
    bool ItemsKnown = false,
    // The weight every one of the `ItemsTotal` items carries, on top of the
    // bytes each copies, so a stretch where no bytes move still counts as a
    // move toward done rather than a stall. `0` when it is not known.
    long PerItemWork = 0,
    // The current item value is a status message rather than a path.
    bool ItemIsStatus = false,
    // The transfer's bytes are being pulled off, or pushed to, Google Drive.
    bool FromGoogle = false,
    // The items counted up on their own line, in words, for a transfer with no
    // single file at the end of it.
    string? Tally = null,
    string? Detail = null)
{
    /// <summary>
    /// Whether there is enough information to show a real percentage and time
    /// remaining, or whether the window should show an indeterminate marquee —
    /// asked of whichever thing each transfer carries, since most carry bytes
    /// and a few carry items alone (`PerItemWork`).
    /// </summary>
    public bool TotalKnown =>
        BytesTotal > 0 || (PerItemWork > 0 && ItemsTotal > 0);

    /// <summary>Bytes done plus the weight of the items done.</summary>
    private double WorkDone => BytesDone + (double)ItemsDone * PerItemWork;

    /// <summary>Bytes in total plus the weight of all items.</summary>
    private double WorkTotal => BytesTotal + (double)ItemsTotal * PerItemWork;

    /// <summary>Percent complete in 0–100, clamped; 0 when the size isn't known.
    /// Bytes first, then what a known item count adds to it, so the bar still
    /// moves through a stretch where no byte does.</summary>
    public double Percent => TotalKnown && WorkTotal > 0
        ? Math.Clamp(WorkDone * 100 / WorkTotal, 0, 100)
        : 0;

    /// <summary>Estimated time remaining for the whole transfer, or
    /// <c>null</c> when the size isn't known or nothing has transferred yet.</summary>
    public TimeSpan? Remaining
    {
        get
        {
            // Without a known total there is nothing to count down from, so the window shows a
            // marquee.
            if (!TotalKnown) {
                return null;
            }

            // With item weight, the remaining time scales with elapsed time. For example, 12 s
            // spent over 300 of 1200 work units leaves 12 × 900 / 300 = 36 s.
            if (PerItemWork > 0) {
                // The byte rate says little when items carry weight of their
                // own; what elapsed over the work already past says when the
                // rest is due. Blank during the first few seconds, while what
                // elapsed is still mostly setup.
                return WorkDone <= 0 || Elapsed.TotalSeconds < 3
                    ? null
                    : TimeSpan.FromSeconds(Math.Max(0,
                        Elapsed.TotalSeconds * (WorkTotal - WorkDone) / WorkDone));
            }

            // A rate of 1 byte per second or less would give a huge or infinite estimate, so none
            // is shown.
            if (BytesPerSecond <= 1) {
                return null;
            }

            // Max guards against BytesDone overshooting BytesTotal, which would give a negative
            // span.
            return TimeSpan.FromSeconds(Math.Max(0,
                (BytesTotal - BytesDone) / BytesPerSecond));
        }
    }
}

/// <summary>
/// The outcome of a transfer job: how many items were copied, how many failed,
/// whether it was cancelled, and the errors it met.
/// </summary>
/// <param name="Conflicts">
/// Every name conflict the pass resolved, counted by the choice made for it.
/// Null for the jobs that copy nothing and so hit no conflict.
/// </param>
public sealed record TransferResult(
    int Copied,
    int Failed,
    bool Cancelled,
    IReadOnlyList<string> Errors,
    ConflictOutcomes? Conflicts = null,
    int AlreadyThere = 0)
{
    /// <summary>
    /// Name conflicts this pass resolved — never null, for the caption that
    /// reads the tallies without minding which job produced the result.
    /// </summary>
    public ConflictOutcomes Collisions => Conflicts ?? ConflictOutcomes.None;
}

/// <summary>
/// The windowed rate of a transfer: the bytes counted since roughly ten seconds
/// ago over the gap between then and now, so the figure tracks the copy's
/// current speed instead of the average since it began.
///
/// Fed the running count from the copy's progress callback; <see cref="Observe"/>
/// keeps only the points needed, so it doesn't grow with the transfer.
/// </summary>
internal sealed class RecentRate
{
    /// <summary>
    /// This is the normal look-back span. The 60-second limit below caps how far a paused transfer
    /// may reach back to keep its last pace.
    /// </summary>
    private const double WindowSeconds = 10;
    private const double LongestWindowSeconds = 60;

    private readonly object _gate = new();
    private readonly List<(double Elapsed, long Bytes)> _samples = [];

    /// <summary>
    /// Record the count at <paramref name="elapsed"/> and return the rate over
    /// the last window. When too little time is covered, it returns what the
    /// transfer has averaged so far.
    /// </summary>
    public double Observe(long bytesDone, TimeSpan elapsed)
    {
        var now = elapsed.TotalSeconds;

        // Observe may be called from more than one progress callback, so the list is only read or
        // changed under the lock.
        lock (_gate) {
            _samples.Add((now, bytesDone));

            // Drop every point but the newest one at or before the window's
            // edge: the rate is the drop from that point to now, so an older
            // one only adds memory.
            var first = 0;
            // Keeps at least two points so a window edge still exists after trimming. With samples
            // at 0, 4, 9 and 15 seconds and a 10-second window, the 0-second point goes and the
            // rate is taken from 9 to 15.
            while (_samples.Count - first > 2 && _samples[first].Elapsed < now - WindowSeconds) {
                // But a transfer whose window holds not a single new byte has
                // paused, and counting out the whole window rates it zero —
                // keep the step before its last advance (up to the longest
                // window) so the rate keeps the pace it had.
                if (_samples[first + 1].Bytes == bytesDone && _samples[first].Elapsed >= now - LongestWindowSeconds) {
                    // Stops trimming while the window's newest bytes equal the current count, so a
                    // pause reads as the pace before it. A pause longer than the 60-second limit
                    // lets trimming go on, and the rate falls toward zero.
                    break;
                }

                first++;
            }

            if (first > 0) {
                _samples.RemoveRange(0, first);
            }

            var (when, since) = _samples[0];
            var span = now - when;
            // Under half a second of history the divisor is too small to trust. The 0.001 guard
            // keeps the very first call, at zero elapsed, from dividing by zero.
            if (span < 0.5) {
                // Too little of the window to divide by without dividing by a
                // small number — what the transfer has averaged so far stands in.
                return now > 0.001 ? bytesDone / now : 0;
            }

            // The max clamp keeps the rate at or above zero if a caller reports a count lower than
            // an earlier one.
            return Math.Max(0, (bytesDone - since) / span);
        }
    }
}
