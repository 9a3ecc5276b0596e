/*
 * Builds binary images by appending little-endian integers, raw bytes, zero padding and terminated
 * strings to a growing in-memory stream. Callers read Position to learn offsets before writing and
 * take the finished bytes with ToArray. Bnd4 and Emevd build each section in a separate Writer,
 * use its Position values as section-relative offsets, then concatenate the sections into a final
 * Writer.
 */
using System.Buffers.Binary;
using System.Text;

namespace BBFormats;

/// <summary>Little-endian writer that appends to an in-memory stream.</summary>
internal sealed class Writer
{
    private readonly MemoryStream stream = new();

    /// <summary>
    /// Every write appends, so the stream length is the current write position and the offset of
    /// the next byte.
    /// </summary>
    public long Position => stream.Length;

    public Writer U8(byte v) { stream.WriteByte(v); return this; }

    public Writer U16(ushort v)
    {
        Span<byte> b = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(b, v);
        stream.Write(b);
        return this;
    }

    public void I16(short v)
    {
        Span<byte> b = stackalloc byte[2];
        BinaryPrimitives.WriteInt16LittleEndian(b, v);
        stream.Write(b);
    }

    public Writer U32(uint v)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(b, v);
        stream.Write(b);
        return this;
    }

    public Writer I32(int v)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(b, v);
        stream.Write(b);
        return this;
    }

    public Writer U64(ulong v)
    {
        Span<byte> b = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(b, v);
        stream.Write(b);
        return this;
    }

    public void I64(long v)
    {
        Span<byte> b = stackalloc byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(b, v);
        stream.Write(b);
    }

    public Writer Bytes(ReadOnlySpan<byte> b) { stream.Write(b); return this; }

    public void Zeros(long count)
    {
        // A zero or negative count writes nothing, so Bnd4's gap filling does nothing when the
        // stream is already at the target offset.
        for (var i = 0L; i < count; i++) stream.WriteByte(0);
    }

    /// <summary>Pads with zeros up to the given alignment.</summary>
    public void PadTo(int alignment) => Zeros((alignment - (Position % alignment)) % alignment);

    /// <summary>Writes a UTF-16LE string and its two-byte NUL terminator.</summary>
    public void Utf16(string s)
    {
        Bytes(Encoding.Unicode.GetBytes(s));
        // The two zero bytes are the terminator Reader.Utf16 scans for in 2-byte steps.
        U16(0);
    }

    /// <summary>Writes a Shift-JIS string and its single NUL terminator.</summary>
    public void ShiftJis(string s)
    {
        Bytes(Text.ShiftJis.GetBytes(s));
        // A single zero byte, the terminator Reader.ShiftJis searches for.
        U8(0);
    }

    /// <summary>Writes an ASCII string into a fixed-width field, zero-padded.</summary>
    public void FixedAscii(string s, int width, string what)
    {
        var b = Encoding.ASCII.GetBytes(s);
        // A string of exactly width bytes gets no NUL, and Text.FixedAscii then reads the whole
        // field back.
        if (b.Length > width) throw new InvalidDataException($"{what} '{s}' is longer than {width} bytes");
        Bytes(b);
        Zeros(width - b.Length);
    }

    public byte[] ToArray() => stream.ToArray();
}
