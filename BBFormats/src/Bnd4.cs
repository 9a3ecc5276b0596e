namespace BBFormats;

/// <summary>One entry of a BND4 binder.</summary>
public sealed class Bnd4File(int id, string name, byte[] data)
{
    /// <summary>The entry's file id.</summary>
    public int Id { get; set; } = id;

    /// <summary>The entry's path as stored in the directory section.</summary>
    public string Name { get; set; } = name;

    /// <summary>
    /// The entry's bytes, stored uncompressed; the directory's two size fields are both written
    /// from this length.
    /// </summary>
    public byte[] Data { get; set; } = data;

    /// <summary>The entry's flags word, 0x40 unless read otherwise.</summary>
    public uint Flags { get; set; } = 0x40;

    /// <summary>Leaf name: the part of the path after the last backslash or slash.</summary>
    public string LeafName => Name[(Name.LastIndexOfAny(['\\', '/']) + 1)..];
}

/// <summary>BND4 binder (regulation.bin, parambnd.dcx), the Bloodborne form: little-endian, UTF-16 names, no extended header.</summary>
public sealed class Bnd4
{
    /// <summary>Bytes at 0x04 to 0x0B, kept as read.</summary>
    public byte[] Reserved04 { get; set; } = [0, 0, 0, 0, 0, 0, 1, 0];

    /// <summary>At most 8 ASCII bytes at 0x18, stored as-is. regulation.bin carries `07D7R6`.</summary>
    public string Version { get; set; } = "07D7R6";

    /// <summary>Byte 0x31. Recorded but not interpreted.</summary>
    public byte Format { get; set; } = 0x74;

    /// <summary>
    /// Order matters: Write requires ids strictly ascending and lays out names and data in this
    /// order.
    /// </summary>
    public List<Bnd4File> Files { get; } = [];

    /// <summary>
    /// Set only when the input was DCX; a raw read leaves it at Common, so WriteDcx then uses the
    /// Common header.
    /// </summary>
    public DcxTemplate DcxTemplate { get; set; }

    /// <summary>Reads a DCX-wrapped or raw BND4 file from disk.</summary>
    public static Bnd4 Read(string path) => ReadFile(File.ReadAllBytes(path));

    /// <summary>Reads a DCX-wrapped or raw BND4, decompressing only when the input is DCX.</summary>
    public static Bnd4 ReadFile(byte[] file)
    {
        // A raw BND4 is read as is and keeps the default template.
        if (!Dcx.IsDcx(file)) return Read(file);

        var result = Read(Dcx.Decompress(file, out var template));
        result.DcxTemplate = template;
        return result;
    }

    /// <summary>Reads an uncompressed BND4 image.</summary>
    public static Bnd4 Read(byte[] data)
    {
        var r = new Reader(data, "BND4");
        if (data.Length < 0x40 || r.U32(0x00) != 0x34444E42)
            throw new InvalidDataException("BND4: missing BND4 signature");

        // Checked so a count above int.MaxValue throws instead of turning negative and skipping
        // the loop.
        var fileCount = checked((int)r.U32(0x0C));
        if (r.U64(0x10) != 0x40) throw new InvalidDataException("BND4: header size is not 0x40");

        // Each directory entry is 0x24 bytes; any other size would misplace every entry after the
        // first.
        var entrySize = r.U64(0x20);
        if (entrySize != 0x24) throw new InvalidDataException($"BND4: entry size {entrySize}, expected 36");

        if (r.U8(0x30) != 1) throw new InvalidDataException("BND4: names are not UTF-16 (only form in Bloodborne)");
        if (r.U8(0x32) != 0 || !r.AllZero(0x33, 0x40))
            throw new InvalidDataException("BND4: extended header / hash table present (none in Bloodborne)");

        // Version stops at the first NUL within its 8 bytes, so trailing padding does not survive
        // into the string.
        var result = new Bnd4 { Reserved04 = r.Slice(0x04, 8), Version = Text.FixedAscii(data, 0x18, 8), Format = r.U8(0x31) };
        for (var i = 0; i < fileCount; i++)
        {
            // Long arithmetic keeps a large index from overflowing int before the bounds check in
            // Reader.
            var entry = 0x40 + (0x24 * (long)i);
            var flags = r.U32(entry);
            if (r.I32(entry + 0x04) != -1) throw new InvalidDataException($"BND4: entry {i} word 2 is not -1");

            var compressedSize = r.U64(entry + 0x08);
            var uncompressedSize = r.U64(entry + 0x10);
            // Entries whose sizes differ are rejected, since Write always stores the two sizes
            // equal.
            if (compressedSize != uncompressedSize)
                throw new InvalidDataException($"BND4: entry {i} is compressed (never in Bloodborne)");

            var dataOffset = r.U32(entry + 0x18);
            var id = r.I32(entry + 0x1C);
            // The end offset is dropped; names are located only by their stored offsets.
            var (name, _) = r.Utf16(r.U32(entry + 0x20));
            result.Files.Add(new Bnd4File(id, name, r.Slice(dataOffset, (long)compressedSize)) { Flags = flags });
        }

        return result;
    }

    /// <summary>Writes an uncompressed BND4 image using the parsed header fields.</summary>
    public byte[] Write()
    {
        // An empty or single-entry list passes; duplicate ids throw as well as descending ones.
        for (var i = 1; i < Files.Count; i++)
            if (Files[i].Id <= Files[i - 1].Id)
                throw new InvalidDataException(
                    $"BND4: file ids must be strictly ascending ({Files[i - 1].Id} then {Files[i].Id})");

        // Names start right after the directory: with 3 files, 0x40 + 3 * 0x24 = 0xAC.
        var directoryEnd = 0x40 + (0x24L * Files.Count);

        var names = new Writer();
        var nameOffsets = new long[Files.Count];
        for (var i = 0; i < Files.Count; i++)
        {
            // Name offsets are absolute file offsets, not offsets into the name block.
            nameOffsets[i] = directoryEnd + names.Position;
            names.Utf16(Files[i].Name);
        }

        // Data begins directly after the names, unaligned; alignment is applied per entry below.
        var dataStart = directoryEnd + names.Position;
        var dataOffsets = new long[Files.Count];
        var cursor = dataStart;
        for (var i = 0; i < Files.Count; i++)
        {
            // Non-empty entries start on a 16-byte boundary (0xAD becomes 0xB0); empty entries
            // take the cursor as is and add no padding.
            if (Files[i].Data.Length != 0) cursor = (cursor + 0xF) / 0x10 * 0x10;
            dataOffsets[i] = cursor;
            cursor += Files[i].Data.Length;
        }

        var w = new Writer();
        w.Bytes("BND4"u8);
        if (Reserved04.Length != 8) throw new InvalidDataException("BND4: Reserved04 must be 8 bytes");
        w.Bytes(Reserved04);
        w.U32(checked((uint)Files.Count));
        w.U64(0x40);
        w.FixedAscii(Version, 8, "BND4 version");
        w.U64(0x24);
        // The header records where the data section starts, before any alignment padding.
        w.U64(checked((ulong)dataStart));
        w.U8(1);
        w.U8(Format);
        // 0x32 to 0x3F are zero, matching the check Read makes for no extended header.
        w.Zeros(14);

        for (var i = 0; i < Files.Count; i++)
        {
            var file = Files[i];
            w.U32(file.Flags);
            w.I32(-1);
            w.U64((ulong)file.Data.Length);
            w.U64((ulong)file.Data.Length);
            w.U32(checked((uint)dataOffsets[i]));
            w.I32(file.Id);
            w.U32(checked((uint)nameOffsets[i]));
        }

        w.Bytes(names.ToArray());
        for (var i = 0; i < Files.Count; i++)
        {
            // Fills the gap up to each precomputed offset, so the layout here must match the
            // offset loop above.
            w.Zeros(dataOffsets[i] - w.Position);
            w.Bytes(Files[i].Data);
        }

        return w.ToArray();
    }

    /// <summary>Writes a DCX-wrapped BND4 image using the DCX template parsed from the input.</summary>
    public byte[] WriteDcx() => Dcx.Compress(Write(), DcxTemplate);

    /// <summary>Writes a DCX-wrapped BND4 image.</summary>
    public void Write(string path) => File.WriteAllBytes(path, WriteDcx());

    /// <summary>
    /// Matching ignores case and looks at the whole path, so a short suffix may hit several entries
    /// and throw.
    /// </summary>
    public Bnd4File SingleBySuffix(string suffix)
    {
        var hits = Files.Where(f => f.Name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)).ToList();
        if (hits.Count != 1)
            throw new InvalidDataException($"expected one binder file ending {suffix}, found {hits.Count}");
        return hits[0];
    }

    /// <summary>
    /// Compares only the leaf name, case-sensitively; zero or several matches throw.
    /// </summary>
    public Bnd4File Single(string leafName)
    {
        var hits = Files.Where(f => string.Equals(f.LeafName, leafName, StringComparison.Ordinal)).ToList();
        if (hits.Count != 1)
            throw new InvalidDataException($"BND4: expected exactly one '{leafName}', found {hits.Count}");
        return hits[0];
    }
}
