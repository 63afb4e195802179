using System;
using System.Text;

namespace Vellevan.Net;

/// <summary>
/// LSB-first bit packing: small fields take their exact width and the buffer grows as it writes.
/// </summary>
public sealed class BitWriter
{
    private byte[] buffer;
    private int bits;

    /// <summary>A writer with a starting capacity; it doubles its buffer as needed.</summary>
    public BitWriter(int capacity = 1024)
    {
        buffer = new byte[capacity];
    }

    /// <summary>Clears the writer for reuse, keeping its buffer.</summary>
    public void Reset()
    {
        bits = 0;
        // Write only ORs one-bits in, so the buffer must be zeroed or old bits would survive under
        // new zeros.
        Array.Clear(buffer, 0, buffer.Length);
    }

    /// <summary>The count of bits written so far.</summary>
    public int Bits => bits;

    /// <summary>The byte length the bits written so far occupy (the last byte may be partly used).</summary>
    public int Length => (bits + 7) >> 3;

    /// <summary>The underlying buffer; valid through <see cref="Length"/> bytes.</summary>
    public byte[] Buffer => buffer;

    /// <summary>A trimmed copy of the bits written so far.</summary>
    public byte[] ToArray()
    {
        byte[] data = new byte[Length];
        Array.Copy(buffer, data, data.Length);
        return data;
    }

    private void Grow(int more)
    {
        int needed = (bits + more + 7) >> 3;
        if (needed <= buffer.Length) return;
        // The buffer at least doubles. For example, 1024 bytes needing 1030 grows to 2048.
        byte[] grown = new byte[Math.Max(needed, buffer.Length * 2)];
        Array.Copy(buffer, grown, buffer.Length);
        buffer = grown;
    }

    /// <summary>Writes the low <paramref name="count"/> bits of <paramref name="value"/>, lowest first.</summary>
    public void Write(uint value, int count)
    {
        if (count <= 0) return;
        Grow(count);
        for (int i = 0; i < count; i++)
        {
            // Only one-bits are set. This relies on the bytes past bits being zero, which Grow's
            // new array and Reset ensure.
            if (((value >> i) & 1) != 0) buffer[bits >> 3] |= (byte)(1 << (bits & 7));
            bits++;
        }
    }

    /// <summary>One bit.</summary>
    public void Bool(bool v) => Write(v ? 1u : 0u, 1);

    /// <summary>An unsigned byte.</summary>
    public void Byte(byte v) => Write(v, 8);

    /// <summary>A 32-bit value.</summary>
    public void UInt(uint v) => Write(v, 32);

    /// <summary>A 32-bit signed value.</summary>
    public void Int(int v) => Write((uint)v, 32);

    /// <summary>A 64-bit place: its low 32 bits always, then one bit saying whether the top word
    /// follows as a zigzag varint.</summary>
    public void Place(long v)
    {
        Write((uint)v, 32);
        // A value within int range sends only its low word, since the reader sign-extends it: -5
        // is 0xFFFFFFFB and reads back as -5.
        bool spills = v < int.MinValue || v > int.MaxValue;
        Bool(spills);
        if (spills)
        {
            long hi = v >> 32;
            // The top word is zigzagged so small negative top words stay short. 1L << 32 sends low
            // 0, then top 1 as zigzag 2.
            VarUInt((uint)((hi << 1) ^ (hi >> 63)));
        }
    }

    /// <summary>A 32-bit float's bits.</summary>
    public void Float(float v) => Write(BitConverter.ToUInt32(BitConverter.GetBytes(v), 0), 32);

    /// <summary>A signed value packed into <paramref name="count"/> bits (clamped to that range).</summary>
    public void Signed(int v, int count)
    {
        int hi = (1 << (count - 1)) - 1;
        int lo = -(1 << (count - 1));
        // Out-of-range values clamp rather than wrap. With count 12, 5000 goes out as 2047.
        v = v < lo ? lo : v > hi ? hi : v;
        // The mask keeps only count bits of a negative. With count 32 all bits are kept, since 1
        // << 32 would not give the mask.
        Write((uint)(v & ((count == 32) ? unchecked((int)0xFFFFFFFFu) : (1 << count) - 1)), count);
    }

    /// <summary>An unsigned LEB128-style varint (7 bits per byte, with a continuation bit).</summary>
    public void VarUInt(uint v)
    {
        do
        {
            uint b = v & 0x7F;
            v >>= 7;
            // For example, 300 goes out as 0xAC then 0x02.
            Write(b | (v != 0 ? 0x80u : 0u), 8);
        } while (v != 0);
    }

    /// <summary>An unsigned 64-bit varint.</summary>
    public void VarULong(ulong v)
    {
        do
        {
            uint b = (uint)(v & 0x7F);
            v >>= 7;
            Write(b | (v != 0 ? 0x80u : 0u), 8);
        } while (v != 0);
    }

    /// <summary>A length-prefixed UTF-8 string (a varint length, then bits).</summary>
    public void String(string s)
    {
        // A null string is written like an empty one: a zero length and no bytes.
        byte[] data = Encoding.UTF8.GetBytes(s ?? "");
        VarUInt((uint)data.Length);
        foreach (byte v in data) Write(v, 8);
    }

    /// <summary>
    /// A signed value delta-coded against a baseline: an unchanged value costs one bit; a changed one
    /// takes a two-bit size and a 4, 8, 16 or 32-bit zigzag of the difference.
    /// </summary>
    public void IntDelta(int v, int baseline)
    {
        if (v == baseline) { Bool(false); return; }
        Bool(true);
        uint zigzag = ZigZag(v - baseline);
        // The two-bit size picks the smallest width that fits. A difference of -3 zigzags to 5 and
        // costs 1 + 2 + 4 = 7 bits.
        if (zigzag < 16) { Write(0, 2); Write(zigzag, 4); }
        else if (zigzag < 256) { Write(1, 2); Write(zigzag, 8); }
        else if (zigzag < 65536) { Write(2, 2); Write(zigzag, 16); }
        else { Write(3, 2); Write(zigzag, 32); }
    }

    /// <summary>
    /// A float against a baseline: a bit-identical value costs one bit, a changed one that bit and its
    /// full 32 bits.
    /// </summary>
    public void FloatDelta(float v, float baseline)
    {
        // Bit patterns are compared, not values, so 0 against -0 counts as a change and a NaN
        // matches an identical NaN.
        if (BitConverter.ToInt32(BitConverter.GetBytes(v), 0) == BitConverter.ToInt32(BitConverter.GetBytes(baseline), 0))
        {
            Bool(false);
            return;
        }
        Bool(true);
        Float(v);
    }

    /// <summary>A bool against a baseline: the value itself, one bit either way.</summary>
    public void BoolDelta(bool v, bool baseline) => Bool(v);

    /// <summary>Zigzag-encodes a signed value into an unsigned one (negatives just under the positives).</summary>
    public static uint ZigZag(int v) => (uint)((v << 1) ^ (v >> 31));

    /// <summary>Pads to the next byte boundary with zero bits (for byte-aligned sections after bit sections).</summary>
    public void Align()
    {
        // The pad brings the length to a whole byte. For example, 13 bits gives a pad of 3.
        int pad = (8 - (bits & 7)) & 7;
        if (pad > 0) Write(0, pad);
    }

    /// <summary>Raw bytes; copied straight in when the writer is byte-aligned, bit by bit otherwise.</summary>
    public void Bytes(byte[] data, int offset, int count)
    {
        // The block copy below needs byte alignment, since buffer bytes map straight onto data
        // bytes only then.
        if ((bits & 7) != 0)
        {
            for (int i = 0; i < count; i++) Write(data[offset + i], 8);
            return;
        }
        Grow(count * 8);
        Array.Copy(data, offset, buffer, bits >> 3, count);
        bits += count * 8;
    }
}

/// <summary>
/// The reading side: the same layout, reading exactly what the writer wrote. Methods return defaults once the
/// buffer runs out and set <see cref="Overrun"/>; <see cref="Refuse"/> records why once.
/// </summary>
public sealed class BitReader
{
    private readonly byte[] buffer;
    private readonly int end;
    private int bits;

    /// <summary>A reader over <paramref name="data"/> starting at byte <paramref name="offset"/>;
    /// <paramref name="length"/> limits the readable range.</summary>
    public BitReader(byte[] data, int offset = 0, int length = -1)
    {
        buffer = data;
        bits = offset * 8;
        // end is counted in bits. A length of -1 reads to the end of data.
        end = (length < 0 ? data.Length : offset + length) * 8;
    }

    /// <summary>Whether a read ran past the end or was refused.</summary>
    public bool Overrun { get; private set; }

    /// <summary>Bits left before <see cref="Overrun"/> would set (negative once it has).</summary>
    public int BitsLeft => end - bits;

    /// <summary>
    /// Why the data was refused, set once by <see cref="Refuse"/> or a read past the end.
    /// </summary>
    public string? Why { get; private set; }

    /// <summary>
    /// Marks the reader overrun, recording why once (later refusals keep the first reason).
    /// </summary>
    public void Refuse(string? why = null)
    {
        // Only the first reason is kept, so a later refusal can't hide what went wrong first.
        if (!Overrun) Why = why;
        Overrun = true;
    }

    /// <summary>
    /// Marks a read past the end.
    /// </summary>
    private void Short()
    {
        Refuse("it ends early");
    }

    /// <summary>Reads <paramref name="count"/> bits, lowest first.</summary>
    public uint Read(int count)
    {
        uint result = 0;
        for (int i = 0; i < count; i++)
        {
            // Past the end, the bits read so far are returned with the rest left zero.
            if (bits >= end) { Short(); return result; }
            if ((buffer[bits >> 3] & (1 << (bits & 7))) != 0) result |= (uint)(1 << i);
            bits++;
        }
        return result;
    }

    /// <summary>One bit.</summary>
    public bool Bool() => Read(1) != 0;

    /// <summary>An unsigned byte.</summary>
    public byte Byte() => (byte)Read(8);

    /// <summary>A 32-bit value.</summary>
    public uint UInt() => Read(32);

    /// <summary>A 32-bit signed value.</summary>
    public int Int() => (int)Read(32);

    /// <summary>A 64-bit place (the writer's <c>Place</c>): the low 32 bits, then the top word if its bit says it's there.</summary>
    public long Place()
    {
        uint lo = Read(32);
        // Without the spill bit the low word is sign-extended, matching the writer.
        if (!Bool()) return (int)lo;
        uint zigzag = VarUInt();
        // This undoes the zigzag, shifts the top word up and ORs in the zero-extended low word.
        return (((long)(zigzag >> 1) ^ -(long)(zigzag & 1)) << 32) | lo;
    }

    /// <summary>A 32-bit float.</summary>
    public float Float() => BitConverter.ToSingle(BitConverter.GetBytes(Read(32)), 0);

    /// <summary>A signed value packed into <paramref name="count"/> bits (sign-extended).</summary>
    public int Signed(int count)
    {
        uint v = Read(count);
        // The top bit is sign-extended. With count 12, a raw 0xFFF reads as -1.
        if (count < 32 && (v & (1u << (count - 1))) != 0) v |= ~((1u << count) - 1);
        return (int)v;
    }

    /// <summary>An unsigned LEB128 varint (bounded to five bytes).</summary>
    public uint VarUInt()
    {
        uint result = 0;
        // At most five bytes are read. Bits of the fifth byte above bit 31 shift out.
        for (int shift = 0; shift < 35; shift += 7)
        {
            uint b = Read(8);
            result |= (b & 0x7F) << shift;
            if ((b & 0x80) == 0 || Overrun) break;
        }
        return result;
    }

    /// <summary>An unsigned 64-bit varint (bounded to ten bytes).</summary>
    public ulong VarULong()
    {
        ulong result = 0;
        for (int shift = 0; shift < 70; shift += 7)
        {
            uint b = Read(8);
            // Bits beyond 64 are dropped. The tenth byte supplies only bit 63.
            if (shift < 64) result |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0 || Overrun) break;
        }
        return result;
    }

    /// <summary>A length-prefixed UTF-8 string written by <see cref="BitWriter.String"/>.</summary>
    public string String()
    {
        int count = (int)VarUInt();
        // A varint over int.MaxValue casts negative, so count < 0 is caught here. An earlier short
        // read keeps "it ends early" as the reason.
        if (count < 0 || count > 4096 || Overrun)
        {
            Refuse("a text longer than 4096 bytes");
            return "";
        }
        byte[] data = new byte[count];
        for (int i = 0; i < count; i++) data[i] = (byte)Read(8);
        return Encoding.UTF8.GetString(data);
    }

    /// <summary>The inverse of <see cref="BitWriter.IntDelta"/>, against the same baseline.</summary>
    public int IntDelta(int baseline)
    {
        if (!Bool()) return baseline;
        uint size = Read(2);
        int bitsCount = size == 0 ? 4 : size == 1 ? 8 : size == 2 ? 16 : 32;
        uint zigzag = Read(bitsCount);
        return baseline + UnZigZag(zigzag);
    }

    /// <summary>The inverse of <see cref="BitWriter.FloatDelta"/>, against the same baseline.</summary>
    public float FloatDelta(float baseline)
    {
        return Bool() ? Float() : baseline;
    }

    /// <summary>The inverse of <see cref="BitWriter.ZigZag"/>.</summary>
    public static int UnZigZag(uint z) => (int)((z >> 1) ^ (uint)-(int)(z & 1));

    /// <summary>Skips to the next byte boundary.</summary>
    public void Align()
    {
        int pad = (8 - (bits & 7)) & 7;
        if (pad > 0) Read(pad);
    }

    /// <summary>Raw bytes; returns null (and sets overrun) if fewer are left than asked for.</summary>
    public byte[]? Bytes(int count)
    {
        // The check runs before allocating. The long product keeps a large count from overflowing.
        if (count < 0 || (long)count * 8 > end - bits) { Short(); return null; }
        byte[] data = new byte[count];
        if ((bits & 7) == 0)
        {
            Array.Copy(buffer, bits >> 3, data, 0, count);
            bits += count * 8;
        }
        else
        {
            for (int i = 0; i < count; i++) data[i] = (byte)Read(8);
        }
        return data;
    }
}
