namespace ExplorerNative;

/// <summary>
/// True lossless audio which carries its own name — "TTA1" at the very
/// front — plus a table of where each frame is, so it seeks exactly. Ever
/// so slightly profligate with bits, well compressed, and perfectly
/// lossless.
///
/// The format is small enough to decode in full, and this follows it:
/// adaptive Golomb coding — a Rice code whose width adapts, and swaps to
/// an extended Golomb code (the "escape length" scheme) when a channel has
/// no dominant value — followed by a hybrid filter per channel, whose
/// weights adapt by a sign-sign LMS too. The multi-channel decorrelation
/// (half sums, subtracted back out) is undone last, so the channels are
/// independent.
///
/// A TTA frame is ~1.04 seconds (its sample rate over 245), so a file of
/// a few minutes has at most a few hundred frames, and seeking is free:
/// the frame's bytes are already there, addressed by the table.
/// </summary>
sealed class TtaDecoder : ITrackDecoder, IDisposable
{
  /// <summary>
  /// The fields read end at byte 18; the remaining four bytes are read with the header but never
  /// examined.
  /// </summary>
  const int HeaderBytes = 22;

  /// <summary>Diagnosis, and the mark "opened this file's bytes first".</summary>
  public string Diagnostic { get; private set; } = "not opened";

  readonly object _gate = new();
  System.IO.Stream _source;

  int _bits, _bytesPerSample;
  int _frameLength, _lastFrameLength, _frameCount, _nextFrame;
  /// <summary>
  /// _totalFrames and _frame count sample frames (one sample per channel), while _frameCount and
  /// _nextFrame index TTA frames.
  /// </summary>
  long _totalFrames, _frame;
  /// <summary>
  /// _decodedFrames is how many sample frames the current TTA frame holds, and _decodedTaken is how
  /// many of them Read has already handed out.
  /// </summary>
  int _decodedFrames, _decodedTaken;

  long[] _frameStart = [];   // byte offset of each frame, from the seek table
  int[] _frameSize = [];     // and its length

  byte[] _packet = [];       // one frame's bytes
  int _bytes;                // and their length
  long _at;                  // the bit reader's position, in bits

  static readonly uint[] Shift1 = MakeShift1();

  /// <summary>One channel's filter and coder state, as the encoder ran it.</summary>
  sealed class Channel
  {
    public int Error, Predictor;
    public uint K0, K1, Sum0, Sum1;
    public readonly int[] Qm = new int[8], Dx = new int[8], Dl = new int[8];
  }

  int[] _samples = [];       // the decoded samples of the current frame
  float[] _decoded = [];     // the same, as floats
  Channel[] _state = [];

  public int SampleRate { get; private set; }
  public int Channels { get; private set; }
  public double Duration => SampleRate <= 0 ? 0 : (double)_totalFrames / SampleRate;
  public double Position { get { lock (_gate) return SampleRate > 0 ? (double)_frame / SampleRate : 0; } }
  public int NativeBits => _bits;

  /// <summary>
  /// Whether a path or a stream is a TTA file — by its 'TTA1' before
  /// anything else (id3v2 letters may precede it, but rarely do).
  /// </summary>
  public static bool IsTta(string path, System.Runtime.InteropServices.ComTypes.IStream stream)
  {
    try
    {
      // Opened with read, write and delete sharing so that a file another program holds open can
      // still be probed.
      using var s = stream == null
        ? (System.IO.Stream)new System.IO.FileStream(NameRules.ExactPath(path),
            System.IO.FileMode.Open, System.IO.FileAccess.Read,
            System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete)
        : new ComStream(stream);
      return FindHeader(s) >= 0;
    }
    catch { return false; }
  }

  /// <summary>The byte offset of the "TTA1" marker, or -1.</summary>
  static long FindHeader(System.IO.Stream s)
  {
    s.Position = 0;
    var head = new byte[10];
    // Fewer than four bytes cannot hold the signature.
    if (ReadFully(s, head, 10) < 4) return -1;
    long id3v2 = 0;
    if (head[0] == 'I' && head[1] == 'D' && head[2] == '3')
    {
      // a syncsafe id3v2 tag before the frames
      long size = (head[6] & 0x7F) << 21 | (head[7] & 0x7F) << 14
                | (head[8] & 0x7F) << 7 | (head[9] & 0x7F);
      // Syncsafe sizes carry seven bits per byte, so bytes 00 00 02 01 give 2·128 + 1 = 257. The
      // 10-byte tag header is added, and 10 more when flag 0x10 marks a footer.
      id3v2 = 10 + size + ((head[5] & 0x10) != 0 ? 10 : 0);
      s.Position = id3v2;
      if (ReadFully(s, head, 4) < 4) return -1;
    }
    if (head[0] != 'T' || head[1] != 'T' || head[2] != 'A' || head[3] != '1') return -1;
    return id3v2;
  }

  public bool Open(string path, System.Runtime.InteropServices.ComTypes.IStream stream)
  {
    try
    {
      _source = stream == null
        ? new System.IO.FileStream(NameRules.ExactPath(path),
            System.IO.FileMode.Open, System.IO.FileAccess.Read,
            System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete, 1 << 16)
        : new ComStream(stream);
      if (!ReadHeader(out string why)) { Diagnostic = why; return false; }
      // Seek(0) only resets the read state; nothing is decoded until Read asks.
      Seek(0);
      Diagnostic = "ready";
      return true;
    }
    catch (Exception ex)
    {
      Diagnostic = ex.GetType().Name + ": " + ex.Message;
      return false;
    }
  }

  bool ReadHeader(out string why)
  {
    var s = _source;
    long at = FindHeader(s);
    if (at < 0) { why = "not a TTA file"; return false; }

    var header = new byte[HeaderBytes];
    s.Position = at;
    if (ReadFully(s, header, HeaderBytes) < HeaderBytes)
    { why = "the TTA file ends inside its header"; return false; }

    int format = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(4));
    int channels = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(6));
    int bits = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(8));
    uint rate = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(10));
    uint samples = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(14));

    if (format == 2) { why = "the TTA file is password-protected (encrypted), which this player does not decode"; return false; }
    if (format != 1) { why = $"a TTA format this player does not decode (format {format})"; return false; }
    if (channels < 1 || channels > 32 || rate < 1000 || rate > 768_000)
    { why = "the TTA file's format makes no sense"; return false; }
    if (bits < 8 || bits > 24)
    { why = $"a TTA bit depth this player does not decode ({bits} bits)"; return false; }
    if (samples == 0) { why = "the TTA file has no sound in it"; return false; }

    _bits = bits;
    _bytesPerSample = (bits + 7) / 8;
    // Samples per channel in a frame are 256·rate/245, so 44 100 Hz gives 46 080.
    _frameLength = (int)(256ul * rate / 245);
    // A remainder marks a short last frame: 100 000 samples at 44 100 Hz leave 7 840 over, which
    // makes three frames.
    _lastFrameLength = (int)(samples % _frameLength);
    long frames = samples / _frameLength + (_lastFrameLength != 0 ? 1 : 0);

    // The seek table after the header: a 32-bit length per frame, and the
    // CRC of the table that nothing need check.
    long tableAt = at + HeaderBytes;
    // Checked against the stream length before allocating, so a huge sample count in a damaged
    // header fails here instead of at the allocation.
    if (tableAt + frames * 4 + 4 > s.Length)
    { why = "the TTA file ends inside its seek table"; return false; }
    var table = new byte[frames * 4];
    s.Position = tableAt;
    if (ReadFully(s, table, table.Length) < table.Length)
    { why = "the TTA file ends inside its seek table"; return false; }

    _frameCount = (int)frames;
    _frameStart = new long[_frameCount];
    _frameSize = new int[_frameCount];
    // Frame data starts after the table and its four trailing bytes.
    long data = tableAt + table.Length + 4;
    for (int f = 0; f < _frameCount; f++)
    {
      uint size = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(f * 4));
      _frameStart[f] = data;
      // Only the stored size is capped. The offset still advances by the table's own value, so
      // later frames keep their positions.
      _frameSize[f] = (int)Math.Min(size, 1u << 26);    // 64 MB, for a damaged table's sake
      data += size;
    }

    Channels = channels;
    SampleRate = (int)rate;
    _totalFrames = samples;
    _samples = new int[_frameLength * channels];
    _decoded = new float[_frameLength * channels];
    _state = new Channel[channels];
    for (int i = 0; i < channels; i++) _state[i] = new Channel();
    why = "";
    return true;
  }

  public int Read(float[] destination, int frames)
  {
    lock (_gate)
    {
      int written = 0;
      while (written < frames)
      {
        if (_decodedTaken >= _decodedFrames && !DecodeFrame()) break;
        int copy = Math.Min(frames - written, _decodedFrames - _decodedTaken);
        // Samples are interleaved, so offsets and counts scale by Channels.
        Array.Copy(_decoded, _decodedTaken * Channels, destination, written * Channels, copy * Channels);
        _decodedTaken += copy;
        written += copy;
        _frame += copy;
      }
      return written;
    }
  }

  public bool SeekTo(double seconds)
  {
    // Negative times clamp to zero, and a stream that fails to seek or read makes this return
    // false rather than throw.
    lock (_gate)
      try { Seek((long)Math.Round(Math.Max(0, seconds) * SampleRate)); return true; }
      catch { return false; }
  }

  void Seek(long frame)
  {
    // Clamped so that a seek past the end leaves nothing more to read.
    frame = Math.Clamp(frame, 0, _totalFrames);
    // TTA frames are independent (the filter state resets at every one),
    // so a seek is the frame's bytes and nothing else.
    int f = (int)Math.Min(frame / _frameLength, _frameCount);
    _nextFrame = f;
    _decodedFrames = _decodedTaken = 0;
    _frame = (long)f * _frameLength;
    // and the samples into the frame, by decoding to it and taking the tail
    int within = (int)(frame - _frame);
    if (within > 0 && DecodeFrame())
    {
      // Min guards a frame shorter than the target, and the skipped samples still count toward the
      // position.
      _decodedTaken = Math.Min(within, _decodedFrames);
      _frame += _decodedTaken;
    }
  }

  public bool Reopen(int sampleRate, int channels) => true;   // fixed for the file

  /// <summary>Decode the next frame's bytes into the float samples.</summary>
  bool DecodeFrame()
  {
    if (_nextFrame >= _frameCount) return false;
    int f = _nextFrame;
    int length = f == _frameCount - 1 && _lastFrameLength != 0 ? _lastFrameLength : _frameLength;
    int size = _frameSize[f];
    // A frame this short stops playback here rather than playing as silence, and _nextFrame does
    // not advance.
    if (size < 4) return false;                     // CRC and nothing else

    var s = _source;
    if (_packet.Length < size + 8) _packet = new byte[size + 8];
    s.Position = _frameStart[f];
    if (ReadFully(s, _packet, size) < size) return false;
    // Advanced only after the bytes arrive, so a short read ends the stream at this frame.
    _nextFrame++;

    int total = length * Channels;
    if (DecodeSamples(_packet, size, length))
    {
      // At 16 bits this is 1/32768.
      float scale = 1f / (1 << (_bits - 1));        // whatever the bit depth, -1..1
      for (int i = 0; i < total; i++) _decoded[i] = _samples[i] * scale;
    }
    else
    {
      Array.Clear(_decoded, 0, total);
      Diagnostic = $"frame {f} of the TTA file is damaged and was played as silence";
    }
    // A damaged frame still yields its full length, so position and duration stay in step.
    _decodedFrames = length;
    _decodedTaken = 0;
    return true;
  }

  /// <summary>
  /// One frame's samples, decoded from its bytes. Never throws: a frame
  /// that will not decode comes out as silence and a note, because one
  /// damaged frame should cost no more than its own second.
  /// </summary>
  internal bool DecodeSamples(byte[] data, int size, int length)
  {
    try { return DecodeTta(data, size, length); }
    catch { return false; }
  }

  bool DecodeTta(byte[] data, int size, int length)
  {
    // The bit reader works on _packet and _bytes, so the frame is installed there first.
    _packet = data;
    _bytes = size;
    _at = 0;
    long totalBits = (long)size * 8;

    // the filter's shift, which the sample width picks
    int shift = _bytesPerSample switch { 1 => 10, 2 => 9, _ => 10 };
    // The width is 10 for one- and three-byte samples and 9 for two-byte samples, giving Shift1[9]
    // = 512 or Shift1[8] = 256.
    int round = (int)Shift1[shift - 1];
    // All state restarts at each frame, which is what lets Seek jump straight to any frame.
    foreach (var c in _state)
    {
      Array.Clear(c.Qm);
      Array.Clear(c.Dx);
      Array.Clear(c.Dl);
      c.Error = c.Predictor = 0;
      // Rice widths start at 10 and the running sums start at Shift1[14] = 16384.
      c.K0 = c.K1 = 10;
      c.Sum0 = c.Sum1 = Shift1[14];
    }

    int channels = Channels;
    int total = length * channels;
    int channel = 0;
    int[] output = _samples;
    for (int i = 0; i < total; i++)
    {
      var c = _state[channel];

      // the adaptive Rice code for this channel's residual
      if (!Unary(totalBits, out uint value)) return false;
      // A nonzero unary count selects the escaped code with width K1, and one is taken off for the
      // escape itself.
      bool escaped = value != 0;                          // unary remain?
      uint k;
      if (escaped) { k = c.K1; value -= 1; }              // switched to EGC
      else k = c.K0;

      // A width over 25, or one that runs past the frame's bits, marks the frame as damaged.
      if (totalBits - _at < k || k > 25) return false;
      // The result is the quotient times 2^k plus k raw bits: value 3, k 4 and bits 0101 give 53.
      int x = (int)(k != 0 ? (value << (int)k) + Read((int)k) : value);  // binary remain

      if (escaped)
      {
        // Running sums lose a sixteenth per sample. A width drops when its sum falls below 2^(K+4)
        // and grows when the sum passes 2^(K+5).
        c.Sum1 += (uint)x - (c.Sum1 >> 4);
        if (c.K1 > 0 && c.Sum1 < Shift1[(int)c.K1 + 4]) c.K1--;
        else if (c.Sum1 > Shift1[(int)c.K1 + 5]) c.K1++;
        // Escaped values are stored less 2^K0, which is added back here before K0 adapts.
        x += (int)Shift1[(int)c.K0];                      // escape length
      }
      c.Sum0 += (uint)x - (c.Sum0 >> 4);
      if (c.K0 > 0 && c.Sum0 < Shift1[(int)c.K0 + 4]) c.K0--;
      else if (c.Sum0 > Shift1[(int)c.K0 + 5]) c.K0++;

      // zigzag to signed, then the hybrid filter
      int sample = 1 + ((x >> 1) ^ ((x & 1) - 1));
      // The zigzag above maps x = 0, 1, 2, 3, 4 to 0, 1, -1, 2, -2, and the filter then adds its
      // prediction to that residual.
      Filter(c, ref sample, shift, round);

      // and the fixed first-order predictor, scaled by the sample width
      sample += _bytesPerSample switch
      {
        1 => (int)(c.Predictor * 15L >> 4),
        2 or 3 => (int)(c.Predictor * 31L >> 5),
        _ => c.Predictor,
      };
      // Predictor keeps the value from before the channels are recombined. For 16-bit samples it
      // passes 31/32 of itself to the next sample.
      c.Predictor = output[i] = sample;

      // the channel decorrelation: half sums, undone a pair at a time
      if (channel < channels - 1)
      {
        channel++;
      }
      else
      {
        if (channels > 1)
        {
          // Stereo example: stored 4 and 10 become 10 + 4/2 = 12 for the last channel and 12 − 4 =
          // 8 for the first. Division truncates toward zero.
          output[i] += output[i - 1] / 2;
          // This walks back from the last channel and rebuilds each channel from the one after it,
          // so the order matters.
          for (int j = i - 1; j > i - channels; j--) output[j] = output[j + 1] - output[j];
        }
        channel = 0;
      }
    }
    // Reads past the end see zero padding, so an overrun shows up only here and marks the frame
    // damaged.
    return _at <= totalBits;
  }

  /// <summary>TTA's hybrid filter: an 8-tap adaptive predictor over two history windows.</summary>
  static void Filter(Channel c, ref int value, int shift, int round)
  {
    int[] qm = c.Qm, dx = c.Dx, dl = c.Dl;
    // Weights step by dx in the direction of the previous residual's sign; a zero residual leaves
    // them unchanged.
    switch (c.Error)
    {
      case < 0:
        for (int i = 0; i < 8; i++) qm[i] -= dx[i];
        break;
      case > 0:
        for (int i = 0; i < 8; i++) qm[i] += dx[i];
        break;
    }
    int sum = round;
    for (int i = 0; i < 8; i++) sum += dl[i] * qm[i];

    dx[0] = dx[1]; dx[1] = dx[2]; dx[2] = dx[3]; dx[3] = dx[4];
    dl[0] = dl[1]; dl[1] = dl[2]; dl[2] = dl[3]; dl[3] = dl[4];
    // The new steps are ±1, ±2, ±2 and ±4, each taking the sign of its history entry.
    dx[4] = (dl[4] >> 30) | 1;
    dx[5] = ((dl[5] >> 30) | 2) & ~1;
    dx[6] = ((dl[6] >> 30) | 2) & ~1;
    dx[7] = ((dl[7] >> 30) | 4) & ~3;

    // The residual, taken before the prediction is added, steers the weight update on the next
    // call.
    c.Error = value;
    value += sum >> shift;

    // Order matters here, because dl[5] and dl[4] build on the entries just written.
    dl[4] = -dl[5]; dl[5] = -dl[6]; dl[6] = value - dl[7]; dl[7] = value;
    dl[5] += dl[6];
    dl[4] += dl[5];
  }

  /// <summary>
  /// Entries 32 to 39 hold 2^31 rather than wrapping, so K+4 and K+5 lookups past 31 stay in range
  /// and large.
  /// </summary>
  static uint[] MakeShift1()
  {
    var s = new uint[40];
    for (int i = 0; i < s.Length; i++)
      s[i] = i < 32 ? 1u << i : unchecked((uint)int.MinValue);
    return s;
  }

  /// <summary>The bits from the read position on, least significant first.</summary>
  ulong Window()
  {
    // eight whole bytes if there are eight, else zero-padded out the end
    long byteAt = _at >> 3;
    ulong window;
    if (byteAt + 8 <= _bytes)
      window = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(_packet.AsSpan((int)byteAt, 8));
    else
    {
      window = 0;
      for (int i = 7; i >= 0; i--)
      {
        long j = byteAt + i;
        window = (window << 8) | (j < _bytes ? _packet[j] : (byte)0);
      }
    }
    // Shifting off the bit offset leaves at least 57 valid bits, which covers the 25-bit and
    // 32-bit reads made here.
    return window >> (int)(_at & 7);
  }

  uint Read(int n)
  {
    if (n <= 0) return 0;
    uint v = (uint)(Window() & ((1UL << n) - 1));
    _at += n;
    return v;
  }

  /// <summary>A unary value — the run of 1s before a 0 — a word at a time.</summary>
  bool Unary(long totalBits, out uint count)
  {
    count = 0;
    while (true)
    {
      if (_at >= totalBits) return false;           // the stream runs out of bits
      // The window's trailing ones are the unary run; 32 ones means the run continues into the
      // next word.
      int run = System.Numerics.BitOperations.TrailingZeroCount(~(uint)Window());
      if (run < 32)
      {
        _at += run + 1;
        count += (uint)run;
        // The terminating zero may be padding past the end, and this catches that case.
        return _at <= totalBits;
      }
      _at += 32;
      count += 32;
    }
  }

  static int ReadFully(System.IO.Stream s, byte[] buffer, int count)
  {
    int got = 0;
    while (got < count)
    {
      // Stream.Read may return fewer bytes than asked, so this loops until the count is met or the
      // stream ends.
      int r = s.Read(buffer, got, count - got);
      if (r <= 0) break;
      got += r;
    }
    return got;
  }

  public void Dispose()
  {
    // Taken under the lock so that a Read in progress finishes before the stream is disposed.
    lock (_gate)
    {
      try { _source?.Dispose(); } catch { }
      _source = null;
    }
  }
}
