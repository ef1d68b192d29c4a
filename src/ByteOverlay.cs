namespace ExplorerNative;

/// <summary>Bytes written at positions in a file, held apart from the file itself.</summary>
///
/// They are kept as runs of contiguous bytes rather than as one block.  A write onto the end of
/// the last run extends that run, so a file written in order stays one run until the run reaches
/// RunMost.  Where the writes scatter there are as many runs as pieces, and runs that come to
/// meet are joined.
internal sealed class ByteOverlay
{
    /// <summary>What one run may come to, which is what one allocation may be.  Writing past it
    /// starts another run.</summary>
    private const int RunMost = 16 * 1024 * 1024;

    /// <summary>How much memory is taken for a run at a time: stores grow in whole grains, and a
    /// run written on at its end at least doubles its store, so a file arriving block by block is
    /// not copied once per block.</summary>
    private const int Grain = 4096;

    private sealed class Run
    {
        public long Start;
        public int Len;            // the run takes only this much of its store
        public long End => Start + Len;
        public byte[] Buf = [];
    }

    private readonly List<Run> _runs = [];

    /// <summary>How many bytes are here, once each however often they were written.</summary>
    public long Bytes { get; private set; }

    /// <summary>What the runs' stores take together: Bytes plus whatever is taken and not yet
    /// written.</summary>
    public long Allocated { get; private set; }

    /// <summary>Nothing is held.</summary>
    public bool IsEmpty => _runs.Count == 0;

    /// <summary>The end of the last run, which is where the file can be said to stop.</summary>
    public long End => _runs.Count == 0 ? 0 : _runs[^1].End;

    /// <summary>How many runs there are: one per contiguous range of up to RunMost bytes.</summary>
    internal int RunCount => _runs.Count;

    /// <summary>A byte count rounded up to whole grains.</summary>
    private static int Rounded(long n) => (int)Math.Min(int.MaxValue, (n + Grain - 1) / Grain * Grain);

    /// <summary>Takes the run's store to a new size, keeping what is in it.</summary>
    private void SetBuffer(Run run, int capacity)
    {
        // A new run's store is empty, so its whole capacity is added; a shrink makes the
        // difference negative.
        Allocated += capacity - run.Buf.Length;
        var buffer = new byte[capacity];
        // Only the run's used bytes are copied, and no more than the new store holds.
        Array.Copy(run.Buf, buffer, Math.Min(run.Buf.Length, Math.Min(run.Len, capacity)));
        run.Buf = buffer;
    }

    /// <summary>Writes at a position, replacing whatever was there.</summary>
    public void Write(long at, ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty) return;

        long end = at + data.Length;

        // A write on the end of the last run, which a file arriving in order is the whole of:
        // the run's store grows instead of a new run being made.
        if (_runs.Count > 0 && _runs[^1].End == at && _runs[^1].Len + data.Length <= RunMost)
        {
            var last = _runs[^1];
            // Grows to the larger of the needed size in grains and twice the old store, never past
            // RunMost: Len 10000 in a 12288 store plus 8000 gives max(20480, 24576) = 24576.
            if (last.Len + data.Length > last.Buf.Length)
                SetBuffer(last, (int)Math.Min(RunMost,
                    Math.Max(Rounded(last.Len + data.Length), last.Buf.Length * 2L)));
            data.CopyTo(last.Buf.AsSpan(last.Len));
            last.Len += data.Length;
            Bytes += data.Length;
            return;
        }

        // A write that comes again over the same place: the run that holds the whole of it
        // takes it, and nothing is taken away and put back.
        int hold = IndexOfRunHolding(at);
        // The bytes under this write were already counted, so Bytes stays as it is.
        if (hold >= 0 && _runs[hold].End >= end)
        {
            var runHolder = _runs[hold];
            data.CopyTo(runHolder.Buf.AsSpan((int)(at - runHolder.Start)));
            return;
        }

        // Clearing the range first keeps runs from overlapping, which IndexOfRunHolding, Gaps and
        // ContiguousEnd rely on.
        Remove(at, end);
        var run = new Run { Start = at, Len = data.Length };
        SetBuffer(run, Rounded(data.Length));
        data.CopyTo(run.Buf);
        // Runs stay ordered by Start: the new one goes before the first that starts after it.
        var index = _runs.FindIndex(r => r.Start > at);
        if (index < 0) { _runs.Add(run); index = _runs.Count - 1; }
        else _runs.Insert(index, run);
        Bytes += data.Length;
        Join(index);
    }

    /// <summary>Joins the run an insert landed in with a neighbour it now meets, as long as the
    /// two together stay within RunMost.</summary>
    private void Join(int index)
    {
        // The pair of this run and the one after it, then the one before this run and this one.
        if (index + 1 < _runs.Count) JoinPair(index);
        // Done second: joining with the next run leaves this one at index, while joining the
        // previous first would move it to index - 1.
        if (index > 0) JoinPair(index - 1);
    }

    private void JoinPair(int left)
    {
        var older = _runs[left];
        var newer = _runs[left + 1];
        if (older.End != newer.Start || (long)older.Len + newer.Len > RunMost) return;

        if (older.Len + newer.Len > older.Buf.Length)
            SetBuffer(older, Rounded(older.Len + newer.Len));
        Array.Copy(newer.Buf, 0, older.Buf, older.Len, newer.Len);
        older.Len += newer.Len;
        // The newer run's store is dropped with it.
        Allocated -= newer.Buf.Length;
        _runs.RemoveAt(left + 1);
    }

    /// <summary>The index of the run holding a position, or -1 when none does.</summary>
    private int IndexOfRunHolding(long at)
    {
        // From the back, since writes mostly land near the end; with runs ordered and apart, a run
        // ending at or before the position means none earlier holds it.
        for (int i = _runs.Count - 1; i >= 0; i--)
        {
            var run = _runs[i];
            if (run.Start <= at && at < run.End) return i;
            if (run.End <= at) return -1;
        }
        return -1;
    }

    /// <summary>Gives back what is held in a range.</summary>
    public void Remove(long from, long to)
    {
        if (to <= from) return;
        for (int i = _runs.Count - 1; i >= 0; i--)
        {
            var run = _runs[i];
            if (run.End <= from || run.Start >= to) continue;
            // keep is what lies before the range, chop what lies after: a run over 100..200 with
            // 150..170 removed keeps 50, chops 30 and gives back 20 bytes.
            long keep = Math.Max(0, from - run.Start), chop = Math.Max(0, run.End - to);
            Bytes -= run.Len - keep - chop;
            if (chop > 0)
            {
                // The part after the range goes into its own store rather than keeping all the
                // run's original capacity.
                var tail = new Run { Start = to, Len = (int)chop };
                tail.Buf = new byte[Rounded(chop)];
                Allocated += tail.Buf.Length;
                Array.Copy(run.Buf, (int)(to - run.Start), tail.Buf, 0, (int)chop);
                // Put after the run; the loop walks down, so the tail is not visited again.
                _runs.Insert(i + 1, tail);
            }
            if (keep > 0)
            {
                run.Len = (int)keep;
                // A store more than twice what the run now takes is shrunk.
                if (Rounded(keep) < run.Buf.Length / 2) SetBuffer(run, Rounded(keep));
            }
            else
            {
                // Nothing of the run lies before the range, so the run goes.
                Allocated -= run.Buf.Length;
                _runs.RemoveAt(i);
            }
        }
    }

    /// <summary>Nothing is kept from a point on.</summary>
    public void Trim(long size) => Remove(size, long.MaxValue);

    /// <summary>Nothing is kept before a point.</summary>
    public void DropBelow(long at) => Remove(long.MinValue / 2, at);

    /// <summary>Writes another overlay's bytes over this one's, so the newer ones win.</summary>
    public void Absorb(ByteOverlay newer)
    {
        foreach (var run in newer._runs)
            Write(run.Start, run.Buf.AsSpan(0, run.Len));
    }

    /// <summary>Copies what is kept over a range into one place, leaving the rest where it was.</summary>
    public void CopyTo(long at, Span<byte> into)
    {
        long end = at + into.Length;
        foreach (var run in _runs)
        {
            if (run.End <= at) continue;
            if (run.Start >= end) break;
            long from = Math.Max(at, run.Start), to = Math.Min(end, run.End);
            run.Buf.AsSpan((int)(from - run.Start), (int)(to - from))
                   .CopyTo(into[(int)(from - at)..]);
        }
    }

    /// <summary>Holes: where the range is not all here, in order.</summary>
    public IEnumerable<(long From, long To)> Gaps(long from, long to)
    {
        long cursor = from;
        var holes = new List<(long, long)>();
        foreach (var run in _runs)
        {
            if (run.End <= cursor) continue;
            if (run.Start >= to) break;
            if (run.Start > cursor) holes.Add((cursor, run.Start));
            cursor = Math.Max(cursor, run.End);
            if (cursor >= to) break;
        }
        if (cursor < to) holes.Add((cursor, to));
        return holes;
    }

    /// <summary>Yes when no part of the range is missing.</summary>
    public bool Covers(long from, long to)
    {
        foreach (var _ in Gaps(from, to)) return false;
        return true;
    }

    /// <summary>Where what is held from a point on stops, at the first hole.</summary>
    public long ContiguousEnd(long from)
    {
        long end = from;
        foreach (var run in _runs)
        {
            if (run.End <= end) continue;
            // Runs that touch count as one stretch, which is how a range split at RunMost is
            // followed.
            if (run.Start > end) break;
            end = run.End;
        }
        return end;
    }
}
