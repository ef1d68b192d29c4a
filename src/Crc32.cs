using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using ArmCrc32 = System.Runtime.Intrinsics.Arm.Crc32;

namespace ExplorerNative;

/// <summary>IEEE CRC-32 (reflected polynomial 0xEDB88320), compatible with zlib / System.IO.Hashing.</summary>
public static class Crc32
{
    private const uint Polynomial = 0xEDB88320;

    /// <summary>Initial CRC value.</summary>
    public const uint Seed = 0;

    private static readonly uint[][] Tables = BuildTables();

    private static uint[][] BuildTables()
    {
        var t = new uint[8][];
        for (var i = 0; i < 8; i++)
            t[i] = new uint[256];

        for (uint i = 0; i < 256; i++)
        {
            var crc = i;
            for (var j = 0; j < 8; j++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ Polynomial : crc >> 1;
            t[0][i] = crc;
        }

        for (uint i = 0; i < 256; i++)
        {
            // t[s][i] is the CRC of byte i followed by s zero bytes, so one lookup accounts for
            // how far a byte sits from the end of an 8-byte word.
            var crc = t[0][i];
            for (var s = 1; s < 8; s++)
            {
                crc = (crc >> 8) ^ t[0][crc & 0xFF];
                t[s][i] = crc;
            }
        }

        return t;
    }

    /// <summary>Continue a CRC over more data. Pass <see cref="Seed"/> when starting fresh.</summary>
    public static uint Append(uint crc, ReadOnlySpan<byte> data)
    {
        if (ArmCrc32.Arm64.IsSupported)
        {
            // This instruction uses the same reflected polynomial and works on the inverted
            // register, like Table.
            var state = ~crc;
            var i = 0;

            while (data.Length - i >= 8)
            {
                state = ArmCrc32.Arm64.ComputeCrc32(state, BinaryPrimitives.ReadUInt64LittleEndian(data[i..]));
                i += 8;
            }

            if (data.Length - i >= 4)
            {
                state = ArmCrc32.ComputeCrc32(state, BinaryPrimitives.ReadUInt32LittleEndian(data[i..]));
                i += 4;
            }

            while (i < data.Length)
                state = ArmCrc32.ComputeCrc32(state, data[i++]);

            return ~state;
        }

        // Folded loads four 16-byte blocks before checking its length, so it must get at least 64
        // bytes and a multiple of 16. For 100 bytes, 96 are folded and the last 4 go through
        // Table.
        if (data.Length >= 64 && Pclmulqdq.IsSupported && Sse41.IsSupported)
        {
            // The whole 16-byte blocks can go the fast route. The short tail still
            // gets finished by the table version.
            var folded = data.Length & ~15;
            // Folded takes and returns the raw register, not the inverted CRC, so the inversion is
            // undone on the way in and redone on the way out.
            crc = ~Folded(~crc, data[..folded]);
            data = data[folded..];

            if (data.IsEmpty)
                return crc;
        }

        return Table(crc, data);
    }

    internal static uint Table(uint crc, ReadOnlySpan<byte> data)
    {
        var state = ~crc;
        var t = Tables;
        uint t0, t1, t2, t3, t4, t5, t6, t7;
        var i = 0;

        // Slicing-by-8: eight derived tables let us fold a whole 64-bit word into
        // the state with eight independent lookups instead of eight dependent ones.
        for (; data.Length - i >= 8; i += 8)
        {
            // The 32-bit state overlaps only the first four bytes, so only the low word is XORed
            // with it.
            var lo = (data[i] | ((uint)data[i + 1] << 8) | ((uint)data[i + 2] << 16) | ((uint)data[i + 3] << 24)) ^ state;
            var hi = data[i + 4] | ((uint)data[i + 5] << 8) | ((uint)data[i + 6] << 16) | ((uint)data[i + 7] << 24);

            // The first byte still has seven bytes after it, so it uses t[7], and the last byte
            // uses t[0].
            t7 = t[7][lo & 0xFF];
            t6 = t[6][(lo >>> 8) & 0xFF];
            t5 = t[5][(lo >>> 16) & 0xFF];
            t4 = t[4][lo >>> 24];
            t3 = t[3][hi & 0xFF];
            t2 = t[2][(hi >>> 8) & 0xFF];
            t1 = t[1][(hi >>> 16) & 0xFF];
            t0 = t[0][hi >>> 24];

            state = t0 ^ t1 ^ t2 ^ t3 ^ t4 ^ t5 ^ t6 ^ t7;
        }

        for (; i < data.Length; i++)
            state = (state >> 8) ^ t[0][(state ^ data[i]) & 0xFF];

        return ~state;
    }

    // Carry-less multiplication folding: fold four 128-bit lanes 64 bytes at a
    // time and reduce at the end.
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static uint Folded(uint running, ReadOnlySpan<byte> data)
    {
        // Folding constants for the 64-byte and the 16-byte strides.
        var fold64 = Vector128.Create(0x154442BD4UL, 0x1C6E41596UL);
        var fold16 = Vector128.Create(0x1751997D0UL, 0x0CCAA009EUL);

        // Constant for folding the remainder down to 64 bits.
        var fold128 = Vector128.Create(0x163CD6124UL, 0x000000000UL);

        // The polynomial (low) and its Barrett constant (high), used by the Barrett reduction.
        var reduce = Vector128.Create(0x1DB710641UL, 0x1F7011641UL);
        var mask = Vector128.Create(0xFFFFFFFFUL, 0UL);

        ref var src = ref MemoryMarshal.GetReference(data);
        var left = (uint)data.Length;

        // The running state enters as the low 32 bits of the first block, the same way Table XORs
        // it into the first four bytes.
        var x0 = Load(ref src, 0x00) ^ Vector128.CreateScalar((ulong)running);
        var x1 = Load(ref src, 0x10);
        var x2 = Load(ref src, 0x20);
        var x3 = Load(ref src, 0x30);

        var n = (nuint)0x40;
        for (; left - n >= 0x40; n += 0x40)
        {
            x0 = Fold(x0, fold64) ^ Load(ref src, n);
            x1 = Fold(x1, fold64) ^ Load(ref src, n + 0x10);
            x2 = Fold(x2, fold64) ^ Load(ref src, n + 0x20);
            x3 = Fold(x3, fold64) ^ Load(ref src, n + 0x30);
        }

        // This merges the four parallel lanes into one before the 16-byte tail.
        x0 = Fold(x0, fold16) ^ x1;
        x0 = Fold(x0, fold16) ^ x2;
        x0 = Fold(x0, fold16) ^ x3;

        for (; left - n >= 0x10; n += 0x10)
            x0 = Fold(x0, fold16) ^ Load(ref src, n);

        // Fold the remaining 128 bits and then reduce them down to 32.
        x0 = Sse2.ShiftRightLogical128BitLane(x0, 8) ^ Pclmulqdq.CarrylessMultiply(fold16, x0, 0x01);
        var x = Sse2.ShiftRightLogical128BitLane(x0, 4);
        x0 = Pclmulqdq.CarrylessMultiply(x0 & mask, fold128, 0x00) ^ x;

        x = x0;
        x0 = Pclmulqdq.CarrylessMultiply(x0 & mask, reduce, 0x10);
        x0 = Pclmulqdq.CarrylessMultiply(x0 & mask, reduce, 0x00) ^ x;

        // After the Barrett reduction, the 32-bit remainder sits in the second dword.
        return Sse41.Extract(x0.AsUInt32(), 1);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static Vector128<ulong> Load(ref byte from, nuint offset) => Vector128.LoadUnsafe(ref from, offset).AsUInt64();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static Vector128<ulong> Fold(Vector128<ulong> x, Vector128<ulong> k) =>
            Pclmulqdq.CarrylessMultiply(x, k, 0x00) ^ Pclmulqdq.CarrylessMultiply(x, k, 0x11);
    }
}
