using System.Diagnostics;

namespace ExplorerNative;

/// A test-only transport punisher for connections. It is off unless EXPLORERNATIVE_BADNET names
/// the kind of badness to do; an ordinary launch passes every connection through untouched.
internal static class BadNet
{
    private static readonly string? Setting =
        Environment.GetEnvironmentVariable("EXPLORERNATIVE_BADNET");

    /// A value that names a file — `file:` followed by the path — is re-read at most once a
    /// second, so the punishment can be changed while the app is running. Any other value is
    /// fixed at startup. The file holds the same grammar,
    /// `rate=<KBps>,drop=<byte count>,stall=<probability>`, and an absent file is no punishment at all.
    private static readonly string? SettingFile = Setting is not null
        && Setting.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
        ? Setting[5..] : null;

    private static readonly Options? Fixed = SettingFile is null ? Parse(Setting) : null;

    private static Options? _fromFile;
    private static long _fromFileAt;

    /// What the next connection takes on arrival; the file is re-read when the last read is
    /// more than a second old.
    internal static Options? Active
    {
        get
        {
            if (SettingFile is null) return Fixed;
            var now = Environment.TickCount64;
            if (now - Interlocked.Read(ref _fromFileAt) > 1000)
            {
                try
                {
                    var parsed = File.Exists(SettingFile) ? Parse(File.ReadAllText(SettingFile)) : null;
                    if (parsed != _fromFile) _fromFile = parsed;
                }
                catch { }
                // The timestamp is stamped even when reading fails, so a bad or locked file is
                // retried at most once a second. The catch keeps the previous options in force.
                Interlocked.Exchange(ref _fromFileAt, now);
            }
            return _fromFile;
        }
    }

    internal static Options? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        int rate = 0;
        long drop = 0;
        double stall = 0;
        foreach (var part in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var kv = part.Split('=', 2, StringSplitOptions.TrimEntries);
            if (kv.Length != 2) continue;
            switch (kv[0].ToLowerInvariant())
            {
                case "rate": int.TryParse(kv[1], out rate); break;
                case "drop": long.TryParse(kv[1], out drop); break;
                case "stall": double.TryParse(kv[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out stall); break;
            }
        }
        // A stall on its own does nothing, because only a rate or a drop turns punishment on. A
        // value that fails to parse counts as 0.
        return rate > 0 || drop > 0 ? new Options(rate, drop, Math.Clamp(stall, 0, 1)) : null;
    }

    // The grammar: comma-joined key=value pairs. rate=<KB/s> paces (a token bucket, so the
    // long-run mean is right and bursts are allowed); drop=<bytes> resets the connection once
    // about that far in, the distance drawn at random; stall=<probability> makes the cut hang
    // instead of resetting.
    internal sealed record Options(int RateKilobytes, long DropBytes, double Stall);

    /// <summary>
    /// With a settings file, every stream is wrapped with no fixed options, so a later change to
    /// the file reaches connections that were opened while it was empty. With a fixed setting that
    /// parses to nothing, streams are left bare.
    /// </summary>
    internal static Stream Wrap(Stream inner) => Setting is null
        ? inner : SettingFile is null ? (Active is not null ? new Link(inner, Active) : inner) : new Link(inner, null);

    /// The punishment is computed under the bucket's lock, but the delay is taken outside it,
    /// so a paced connection does not hold up every other connection.
    private static readonly object Gate = new();
    private static double _allowance;
    private static long _lastTick = Stopwatch.GetTimestamp();

    /// <summary>
    /// The bucket is static, so the rate is a total shared by every paced connection, not a
    /// per-connection limit.
    /// </summary>
    private static async Task Take(int bytes, int rateKb, CancellationToken token)
    {
        if (rateKb <= 0) return;
        var rate = rateKb * 1024.0;
        while (true)
        {
            double deficit;
            lock (Gate)
            {
                var now = Stopwatch.GetTimestamp();
                // Refill by elapsed time, capped at one second of rate. At rate=64 a burst is at
                // most 65536 bytes.
                _allowance = Math.Min(rate, _allowance + (now - _lastTick) * rate / Stopwatch.Frequency);
                _lastTick = now;
                if (_allowance >= bytes) { _allowance -= bytes; return; }
                // This is the wait until enough has refilled. For 16384 bytes at 65536 B/s from
                // empty, that is 0.25 s.
                deficit = (bytes - _allowance) / rate;
            }
            // The 5 ms floor keeps a tiny deficit from turning the loop into a spin.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(0.005, deficit)), token).ConfigureAwait(false);
        }
    }

    private sealed class Link(Stream inner, Options? options) : Stream
    {
        private readonly Options? _fixed = options;
        private Options? _options;
        private bool _stalls;
        private long _carried;
        private long _breakAfter = long.MaxValue;

        // Close cancels what is reading: a read in progress may be waiting under a token that has
        // nothing to do with this stream being closed.
        private readonly CancellationTokenSource _closed = new();

        // The break point is drawn afresh whenever the options in force change: an exponentially
        // distributed distance around DropBytes past what has been carried, plus 16 KB.
        private Options? Current()
        {
            var now = _fixed ?? Active;
            // Compared by reference, not record equality. Active only swaps in a new instance when
            // the parsed value differs, so re-reading an unchanged file keeps the same break point
            // instead of redrawing it on every read.
            if (now is not null && !ReferenceEquals(now, _options))
            {
                _options = now;
                _breakAfter = now.DropBytes <= 0 ? long.MaxValue
                    : _carried + (long)(-Math.Log(1.0 - Random.Shared.NextDouble()) * now.DropBytes) + 16 * 1024;
                _stalls = Random.Shared.NextDouble() < now.Stall;
            }
            return now;
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default)
        {
            // Zero-length reads pass straight through and are neither paced nor counted.
            if (buffer.Length == 0) return await inner.ReadAsync(buffer, token).ConfigureAwait(false);
            var now = Current();
            if (now is null) return await inner.ReadAsync(buffer, token).ConfigureAwait(false);
            // Linked so that Dispose, which cancels _closed, also ends a read or stall that is
            // waiting under the caller's token.
            using var both = CancellationTokenSource.CreateLinkedTokenSource(token, _closed.Token);
            if (_carried >= _breakAfter)
            {
                // A stall waits until the stream is closed or the caller cancels, and surfaces as
                // a cancellation rather than the reset below. Only the non-stalling cut throws
                // IOException.
                if (_stalls) await Task.Delay(Timeout.Infinite, both.Token).ConfigureAwait(false);
                throw new IOException("BadNet: the connection was reset");
            }
            // Each read is capped at 16 KB and at one second of rate. Take caps the allowance at
            // one second's worth, so a larger request could never be paid for. At rate=4 a read
            // asks for at most 4096 bytes.
            var paced = now.RateKilobytes > 0 ? Math.Min(16 * 1024, now.RateKilobytes * 1024) : 16 * 1024;
            // Also stops the read exactly at the break point. This is at least 1 here, because
            // _carried < _breakAfter.
            var ask = (int)Math.Min(Math.Min(buffer.Length, paced), _breakAfter - _carried);
            int got = await inner.ReadAsync(buffer[..ask], both.Token).ConfigureAwait(false);
            if (got > 0)
            {
                await Take(got, now.RateKilobytes, both.Token).ConfigureAwait(false);
                _carried += got;
            }
            return got;
        }

        /// <summary>
        /// The synchronous read blocks on the async path, so pacing and stalls apply to it too.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) =>
            ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token) =>
            ReadAsync(buffer.AsMemory(offset, count), token).AsTask();
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken token = default) =>
            inner.WriteAsync(buffer, token);
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token) =>
            inner.WriteAsync(buffer, offset, count, token);
        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
        public override Task FlushAsync(CancellationToken token) => inner.FlushAsync(token);
        public override void Flush() => inner.Flush();
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        protected override void Dispose(bool disposing)
        {
            if (disposing) { try { _closed.Cancel(); } catch { } inner.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
