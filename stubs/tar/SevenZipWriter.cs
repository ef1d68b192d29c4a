// Part of the tar.exe stand-in: writes a 7z archive, which SharpCompress can read but not write.
// Every file's data goes, one after another, through one LZMA stream (a solid archive), and the
// header that follows names the files, their sizes, check sums, dates and attributes.
using System.Text;
using SharpCompress.Compressors.LZMA;

sealed class SevenZipWriter
{
    private sealed record Item(string Name, bool Folder, long Size, uint Crc, DateTime Modified);

    private readonly List<Item> _items = [];
    private readonly FileStream _output;
    private readonly LzmaStream _packer;
    private readonly long _start;

    public SevenZipWriter(FileStream output, int level)
    {
        _output = output;
        _output.Write(new byte[32]);
        _start = _output.Position;
        var dictionary = 1 << Math.Clamp(16 + level, 18, 24);
        _packer = new LzmaStream(new LzmaEncoderProperties(false, dictionary, 64), false, new Unclosed(_output));
    }

    public void AddFolder(string name, DateTime modified) => _items.Add(new Item(name, true, 0, 0, modified));

    public void AddFile(string name, Stream data, DateTime modified)
    {
        var buffer = new byte[1 << 16];
        uint crc = Crc.Seed;
        long size = 0;
        int read;
        while ((read = data.Read(buffer)) > 0)
        {
            _packer.Write(buffer, 0, read);
            crc = Crc.Append(crc, buffer.AsSpan(0, read));
            size += read;
        }
        _items.Add(new Item(name, false, size, crc, modified));
    }

    public void Finish()
    {
        var properties = _packer.Properties;
        _packer.Dispose();
        var packed = _output.Position - _start;
        var streams = _items.Where(i => i.Size > 0).ToList();

        var h = new MemoryStream();
        h.WriteByte(0x01);
        if (streams.Count > 0)
        {
            h.WriteByte(0x04);
            h.WriteByte(0x06); Number(h, 0); Number(h, 1); h.WriteByte(0x09); Number(h, packed); h.WriteByte(0x00);
            h.WriteByte(0x07); h.WriteByte(0x0B); Number(h, 1); h.WriteByte(0x00);
            Number(h, 1); h.WriteByte(0x23); h.Write([0x03, 0x01, 0x01]); Number(h, properties.Length); h.Write(properties);
            h.WriteByte(0x0C); Number(h, streams.Sum(s => s.Size)); h.WriteByte(0x00);
            h.WriteByte(0x08); h.WriteByte(0x0D); Number(h, streams.Count);
            if (streams.Count > 1) { h.WriteByte(0x09); foreach (var s in streams.Take(streams.Count - 1)) Number(h, s.Size); }
            h.WriteByte(0x0A); h.WriteByte(0x01); foreach (var s in streams) UInt32(h, s.Crc);
            h.WriteByte(0x00);
            h.WriteByte(0x00);
        }
        h.WriteByte(0x05);
        Number(h, _items.Count);
        var empty = _items.Select(i => i.Size == 0).ToList();
        if (empty.Any(e => e))
        {
            Property(h, 0x0E, Bits(empty));
            Property(h, 0x0F, Bits(_items.Where(i => i.Size == 0).Select(i => !i.Folder).ToList()));
        }
        var names = new MemoryStream();
        names.WriteByte(0x00);
        foreach (var i in _items) { names.Write(Encoding.Unicode.GetBytes(i.Name)); names.Write([0, 0]); }
        Property(h, 0x11, names.ToArray());
        var times = new MemoryStream();
        times.WriteByte(0x01); times.WriteByte(0x00);
        foreach (var i in _items) { var t = new byte[8]; BitConverter.TryWriteBytes(t, i.Modified.ToFileTimeUtc()); times.Write(t); }
        Property(h, 0x14, times.ToArray());
        var attributes = new MemoryStream();
        attributes.WriteByte(0x01); attributes.WriteByte(0x00);
        foreach (var i in _items) UInt32(attributes, i.Folder ? 0x10u : 0x20u);
        Property(h, 0x15, attributes.ToArray());
        h.WriteByte(0x00);
        h.WriteByte(0x00);

        var header = h.ToArray();
        _output.Write(header);
        var start = new MemoryStream();
        UInt64(start, (ulong)packed);
        UInt64(start, (ulong)header.Length);
        UInt32(start, Crc.Append(Crc.Seed, header));
        var startBytes = start.ToArray();
        _output.Position = 0;
        _output.Write([0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C, 0x00, 0x04]);
        UInt32(_output, Crc.Append(Crc.Seed, startBytes));
        _output.Write(startBytes);
        _output.Flush();
    }

    private static void Property(Stream to, byte id, byte[] data)
    {
        to.WriteByte(id);
        Number(to, data.Length);
        to.Write(data);
    }

    // Highest bit first, as 7z packs its bit fields.
    private static byte[] Bits(IReadOnlyList<bool> bits)
    {
        var bytes = new byte[(bits.Count + 7) / 8];
        for (int i = 0; i < bits.Count; i++) if (bits[i]) bytes[i / 8] |= (byte)(0x80 >> (i % 8));
        return bytes;
    }

    // 7z's numbers: the first byte's leading ones say how many more bytes follow.
    private static void Number(Stream to, long value)
    {
        var v = (ulong)value;
        byte first = 0, mask = 0x80;
        int i;
        for (i = 0; i < 8; i++)
        {
            if (v < 1UL << (7 * (i + 1))) { first |= (byte)(v >> (8 * i)); break; }
            first |= mask;
            mask >>= 1;
        }
        to.WriteByte(first);
        for (; i > 0; i--) { to.WriteByte((byte)v); v >>= 8; }
    }

    private static void UInt32(Stream to, uint value) => to.Write(BitConverter.GetBytes(value));

    private static void UInt64(Stream to, ulong value) => to.Write(BitConverter.GetBytes(value));

    // The LZMA stream closes what it writes to; the archive goes on after it.
    private sealed class Unclosed(Stream inner) : Stream
    {
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
    }
}
