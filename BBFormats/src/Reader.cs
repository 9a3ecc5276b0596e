using System.Buffers.Binary;

namespace BBFormats;

/// <summary>
/// Stream-less little-endian reader over an in-memory image. Every read is bounds-checked and throws rather than
/// walking off the end, so a malformed file fails loudly.
/// </summary>
internal readonly struct Reader(byte[] data, string format)
{
    /// <summary>
    /// Length of the whole image, not of any section.
    /// </summary>
    public int Length => data.Length;

    private ReadOnlySpan<byte> At(long offset, int count)
    {
        // Offsets past the end and negative offsets both throw instead of reading out of range.
        if (offset < 0 || offset + count > data.Length)
            throw new InvalidDataException($"{format}: read of {count} bytes at 0x{offset:X} is past the end (length 0x{data.Length:X})");
        return data.AsSpan((int)offset, count);
    }

    public byte U8(long o) => At(o, 1)[0];
    public ushort U16(long o) => BinaryPrimitives.ReadUInt16LittleEndian(At(o, 2));
    public short I16(long o) => BinaryPrimitives.ReadInt16LittleEndian(At(o, 2));
    public uint U32(long o) => BinaryPrimitives.ReadUInt32LittleEndian(At(o, 4));
    public int I32(long o) => BinaryPrimitives.ReadInt32LittleEndian(At(o, 4));
    public ulong U64(long o) => BinaryPrimitives.ReadUInt64LittleEndian(At(o, 8));
    public long I64(long o) => BinaryPrimitives.ReadInt64LittleEndian(At(o, 8));
    public uint U32BE(long o) => BinaryPrimitives.ReadUInt32BigEndian(At(o, 4));

    /// <summary>
    /// Checked so a count above int.MaxValue throws rather than wrapping.
    /// </summary>
    public byte[] Slice(long o, long count) => At(o, checked((int)count)).ToArray();

    /// <summary>Reads a NUL-terminated UTF-16LE string and returns it with the offset just past the terminator.</summary>
    public (string Text, long End) Utf16(long o)
    {
        // Steps in two-byte units from the start, so a terminator is only recognised on a
        // code-unit boundary.
        for (var i = o; i + 1 < data.Length; i += 2)
            if (data[i] == 0 && data[i + 1] == 0)
                return (System.Text.Encoding.Unicode.GetString(data, (int)o, (int)(i - o)), i + 2);
        throw new InvalidDataException($"{format}: unterminated UTF-16 string at 0x{o:X}");
    }

    /// <summary>Reads a NUL-terminated Shift-JIS string and returns it with the offset just past the terminator.</summary>
    public (string Text, long End) ShiftJis(long o)
    {
        // Scans to the end of the image for the first zero byte.
        var nul = Array.IndexOf(data, (byte)0, (int)o);
        if (nul < 0) throw new InvalidDataException($"{format}: unterminated Shift-JIS string at 0x{o:X}");
        return (Text.ShiftJis.GetString(data, (int)o, nul - (int)o), nul + 1);
    }

    /// <summary>
    /// The range is half-open: from is included, to is excluded.
    /// </summary>
    public bool AllZero(long from, long to)
    {
        for (var i = from; i < to; i++)
            if (data[i] != 0) return false;
        return true;
    }
}
