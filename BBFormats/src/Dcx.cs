using System.Buffers.Binary;
using System.IO.Compression;

namespace BBFormats;

/// <summary>Which of the two DFLT header layouts a DCX file uses.</summary>
public enum DcxTemplate
{
    /// <summary>
    /// 0x10 holds the Common mid bytes.
    /// </summary>
    Common,
    /// <summary>
    /// 0x10 holds the Alt mid bytes.
    /// </summary>
    Alt
}

/// <summary>
/// DCX wrapper around a BND4: a fixed header with a `DFLT` chunk holding zlib data.
/// </summary>
public static class Dcx
{
    // The fixed parts of the header: magics, version, sizes, the `DFLT` tag and its fields.
    private static readonly byte[] Prefix = Convert.FromHexString("44435800000100000000001800000024");
    /// <summary>
    /// Together with the prefix, this makes the header 0x4C bytes ahead of the payload.
    /// </summary>
    private static readonly byte[] CommonMid = Convert.FromHexString("000000440000004C"); // at 0x10
    private static readonly byte[] AltMid = Convert.FromHexString("000000240000002C");
    private static readonly byte[] Dcs = Convert.FromHexString("44435300");
    private static readonly byte[] Tail = Convert.FromHexString("4443500044464C540000002009000000000000000000000000000000000101004443410000000008");

    /// <summary>Whether the image starts with the DCX magic.</summary>
    public static bool IsDcx(ReadOnlySpan<byte> file) => file.Length >= 4 && file[..4].SequenceEqual("DCX\0"u8);

    /// <summary>Decompresses a whole DCX file and returns the payload.</summary>
    public static byte[] Decompress(byte[] file)
        => Decompress(file, out _);

    /// <summary>Decompresses a whole DCX file, returning the payload plus its header template.</summary>
    public static byte[] Decompress(byte[] file, out DcxTemplate template)
    {
        // 0x4C is the full fixed header, so shorter files cannot carry a payload.
        if (file.Length < 0x4C || !IsDcx(file)) throw new InvalidDataException("DCX: not a DCX file");

        var h = file.AsSpan();
        if (!h[..0x10].SequenceEqual(Prefix)
            || !h.Slice(0x18, 4).SequenceEqual(Dcs)
            || !h.Slice(0x24, 0x28).SequenceEqual(Tail))
            throw new InvalidDataException("DCX: header is not the Bloodborne DFLT layout");

        // Which template matched is returned so a later write reproduces the same header.
        if (h.Slice(0x10, 8).SequenceEqual(CommonMid)) template = DcxTemplate.Common;
        else if (h.Slice(0x10, 8).SequenceEqual(AltMid)) template = DcxTemplate.Alt;
        else throw new InvalidDataException("DCX: unknown header template at 0x10");

        // Sizes in the DCX header are big-endian, unlike the little-endian BND4 inside.
        var uncompressedSize = BinaryPrimitives.ReadUInt32BigEndian(h[0x1C..]);
        var compressedSize = BinaryPrimitives.ReadUInt32BigEndian(h[0x20..]);
        // The payload must run exactly to the end of the file; trailing bytes are rejected.
        if ((long)(0x4CUL + compressedSize) != file.Length)
            throw new InvalidDataException($"DCX: compressed size {compressedSize} does not end at the file end");

        // Reads the zlib stream in place without copying it out of the file.
        using var source = new MemoryStream(file, 0x4C, (int)compressedSize, writable: false);
        using var zlib = new ZLibStream(source, CompressionMode.Decompress);
        var body = new byte[(int)uncompressedSize];
        var filled = 0;
        // Read may return fewer bytes than asked, so the loop continues until the declared size is
        // reached.
        while (filled < body.Length)
        {
            var read = zlib.Read(body, filled, body.Length - filled);
            if (read == 0) throw new InvalidDataException($"DCX: stream ended after {filled} of {uncompressedSize} bytes");
            filled += read;
        }
        // Any extra decoded byte means the declared size was wrong.
        if (zlib.ReadByte() != -1) throw new InvalidDataException("DCX: stream decodes to more than the declared size");

        return body;
    }

    /// <summary>Wraps a BND4 image in a DCX packaging with the native Bloodborne DFLT header values.</summary>
    public static byte[] Compress(byte[] body, DcxTemplate template = DcxTemplate.Common)
    {
        // The stored zlib header is 0x78 0xDA; the highest compression level is used.
        using var output = new MemoryStream();
        // Disposing the zlib stream flushes its end before the output is read; leaveOpen keeps
        // output readable.
        using (var zlib = new ZLibStream(output, CompressionLevel.SmallestSize, leaveOpen: true))
            zlib.Write(body);

        var payload = output.ToArray();
        if (payload.Length < 2 || payload[0] != 0x78) throw new InvalidOperationException("DCX: zlib produced no stream header");
        // Only the second header byte is changed; it holds the level hint and a check over the
        // first byte, so this assumes the first byte is 0x78.
        payload[1] = 0xDA;

        var file = new byte[0x4C + payload.Length];
        Prefix.CopyTo(file, 0);
        (template == DcxTemplate.Common ? CommonMid : AltMid).CopyTo(file, 0x10);
        Dcs.CopyTo(file, 0x18);
        // Checked so a body over 4 GiB throws instead of writing a truncated size.
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(0x1C), checked((uint)body.Length));
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(0x20), checked((uint)payload.Length));
        Tail.CopyTo(file, 0x24);
        payload.CopyTo(file, 0x4C);
        return file;
    }
}
