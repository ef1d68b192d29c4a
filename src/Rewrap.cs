using System;
using System.IO;
using System.Runtime.InteropServices.ComTypes;

namespace ExplorerNative
{
    // Sources that hold FLAC in Ogg or audio in FLV get rewrapped into a bare stream the decoders
    // understand — kind "" means the source was never either.
    internal static class Rewrap
    {
        /// <summary>
        /// 512 MiB: the largest source that is ever loaded whole into memory.
        /// </summary>
        internal const long MostHeld = 512L << 20;

        /// <summary>
        /// The source is disposed on every path. Kind is set before the rewrap runs, so it can be
        /// non-empty while the result is null.
        /// </summary>
        public static Stream TryRewrap(string path, IStream? stream, out string kind)
        {
            kind = "";
            Stream? source = null;
            try
            {
                // Callers hand either a path or an IStream. FileShare leaves the file open to others.
                source = stream != null ? (Stream)new ComStream(stream) :
                    new FileStream(NameRules.ExactPath(path), FileMode.Open, FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete, 64 << 10);
                var magic = new byte[200];
                source.Position = 0;
                var got = ReadFully(source, magic, magic.Length);
                // "OggS" opens every Ogg page; the FLV check needs the full 9-byte header.
                if (got >= 4 && magic[0] == 0x4F && magic[1] == 0x67 && magic[2] == 0x67 && magic[3] == 0x53)
                { kind = "FLAC in Ogg"; var r = OggFlacToFlac(source); source.Dispose(); return r; }
                if (got >= 9 && magic[0] == 0x46 && magic[1] == 0x4C && magic[2] == 0x56)
                { kind = "FLV"; var r = FlvAudio(source); source.Dispose(); return r; }
                source.Dispose();
                return null;
            }
            catch { try { source?.Dispose(); } catch { } return null; }
        }

        // Read in full or not; the rewrappers both need the entire source.
        private static int ReadFully(Stream s, byte[] buffer, int count)
        {
            var total = 0;
            while (total < count)
            {
                var n = s.Read(buffer, total, count - total);
                if (n <= 0) break;
                total += n;
            }
            return total;
        }

        // ── FLAC-in-Ogg: the pages concatenated ARE a .flac — its packets are the fLaC and
        // metadata blocks verbatim. Page headers and segment tables come off; the first body
        // of the bitstream keeps its fLaC magic. Multiplexed bitstreams are not ours; and the
        // source has to come whole into memory to be walked at all.
        private static Stream? OggFlacToFlac(Stream source)
        {
            if (source.Length > MostHeld) return null;
            source.Position = 0;
            // The output never outgrows the source, and MostHeld keeps this length inside int
            // range.
            var output = new MemoryStream((int)source.Length);
            var packet = new MemoryStream();
            var serial = -1;
            var first = true;
            var header = new byte[27];
            while (ReadFully(source, header, 27) == 27)
            {
                if (header[0] != (byte)'O' || header[1] != (byte)'g' || header[2] != (byte)'g' || header[3] != (byte)'S')
                {
                    if (first) return null;
                    break;   // a truncated tail; the complete packet is already written
                }
                var pageSerial = BitConverter.ToInt32(header, 14);
                var count = header[26];
                var segments = new byte[count];
                if (ReadFully(source, segments, count) < count) break;
                var bodyLength = 0;
                foreach (var sl in segments) bodyLength += sl;
                var body = new byte[bodyLength];
                if (ReadFully(source, body, bodyLength) < bodyLength) break;
                if (serial == -1) serial = pageSerial;
                // Only the first serial seen is followed; pages of other bitstreams are read past
                // and dropped.
                if (pageSerial != serial) continue;
                var offset = 0;
                foreach (var sl in segments)
                {
                    packet.Write(body, offset, sl);
                    offset += sl;
                    // A lacing value under 255, zero included, ends the packet; a 255 carries it
                    // into the next segment, even across pages.
                    if (sl != 255)
                    {
                        // Only a completed packet leaves. The ogg mapping keeps the fLaC magic in
                        // the FIRST packet, so that one alone goes through the marker check;
                        // every later packet is metadata block or audio exactly as it stood.
                        var p = packet.ToArray();
                        packet.SetLength(0);
                        if (first)
                        {
                            if (p.Length < 13 || p[0] != 0x7F || p[1] != (byte)'F' || p[2] != (byte)'L' || p[3] != (byte)'A' || p[4] != (byte)'C')
                                return null;
                            // Dropping 0x7F, "FLAC", the two version bytes and the two
                            // header-count bytes leaves fLaC followed by STREAMINFO.
                            output.Write(p, 9, p.Length - 9);
                            first = false;
                        }
                        else output.Write(p, 0, p.Length);
                    }
                }
            }
            if (first) return null;   // no complete packet walked out of the pages at all
            output.Position = 0;
            return output;
        }

        // Object type to ADTS profile: SBR and PS carry an LC core; every other type stands.
        internal static int Profile(int objectType)
            => objectType is 5 or 29 ? 2 : objectType;

        // ── FLV: each AAC audio tag's payload behind an ADTS header built off the AAC config
        // makes one .aac; MP3 tags' frames go through as they stand.
        private static Stream? FlvAudio(Stream source)
        {
            source.Position = 0;
            var header = new byte[9];
            if (ReadFully(source, header, 9) < 9) return null;
            var dataOffset = (header[5] << 24) | (header[6] << 16) | (header[7] << 8) | header[8];
            // Bytes 5 to 8 give, big-endian, where the tag area starts.
            source.Position = dataOffset;
            var output = new MemoryStream();
            var aot = 0; var freq = 0; var channels = 0;
            var tag = new byte[15];   // PreviousTagSize + the 11-byte tag header
            while (ReadFully(source, tag, 15) == 15)
            {
                var type = tag[4];
                var length = (tag[5] << 16) | (tag[6] << 8) | tag[7];
                if (length <= 0) continue;
                var body = new byte[length];
                // Every tag body is read, audio or not, so the next tag header lines up.
                if (ReadFully(source, body, length) < length) break;
                if (type != 8) continue;
                var format = body[0] >> 4;
                if (format == 2 || format == 14)   // MP3 / MP3 8 kHz: the frames are there
                {
                    output.Write(body, 1, length - 1);
                    continue;
                }
                // Past the sound-format byte, an AAC tag needs a packet type and at least one more
                // byte.
                if (format != 10 || length <= 2) continue;   // AAC only
                if (body[1] == 0 && length > 3)
                {
                    // AudioSpecificConfig: object type, frequency index, channel config.
                    aot = body[2] >> 3;
                    freq = ((body[2] & 7) << 1) | (body[3] >> 7);
                    channels = (body[3] >> 3) & 15;
                    continue;
                }
                if (aot == 0 || body[1] == 0) continue;   // raw data before any config: no header to build it from
                var raw = length - 2;
                // The ADTS frame length counts its own 7-byte header: 371 payload bytes give 378.
                var frame = raw + 7;
                output.WriteByte(0xFF); output.WriteByte(0xF1);
                // Profile minus one, frequency index, then the high channel bit: object type 2,
                // index 4 and two channels give 0x50.
                output.WriteByte((byte)(((Profile(aot) - 1 & 3) << 6) | ((freq & 15) << 2) | ((channels >> 2) & 1)));
                // The 13-bit length spans three bytes: 378 gives 0 here, 0x2F next, then 0x5F with
                // the start of buffer fullness.
                output.WriteByte((byte)(((channels & 3) << 6) | ((frame >> 11) & 3)));
                output.WriteByte((byte)((frame >> 3) & 0xFF));
                output.WriteByte((byte)(((frame & 7) << 5) | 0x1F));
                // Buffer fullness ends as all ones (0x7FF), then zero for one raw block per frame.
                output.WriteByte(0xFC);
                output.Write(body, 2, length - 2);
            }
            if (output.Length == 0) return null;
            output.Position = 0;
            return output;
        }
    }
}
