/*
 * Converts a whole version-2 FMG byte array to and from a sorted map of ID to text. The layout is
 * a 0x28-byte header, then one 0x10-byte record per group, then an 8-byte offset row per entry,
 * then the UTF-16 strings. Each group maps a contiguous ID range to a run of rows that starts at
 * its first index. Read walks the groups in order and requires their runs to be laid end to end.
 * Write rebuilds the groups from the sorted keys, so the ID order and the row order match.
 */
using System.IO;

namespace BBFormats;

/// <summary>
/// Whole-file codec for version-2 FMG text. An entry may be null,
/// which is different from empty text — the string-offset
/// table holds 0 for it.
/// </summary>
public sealed class Fmg
{
    /// <summary>
    /// Sorted order is what lets Write pair Keys (for groups) with Values (for rows) by position.
    /// </summary>
    public SortedDictionary<int, string?> Entries { get; } = [];

    /// <summary>Text at an ID, or null if absent or null.</summary>
    public string? this[int id]
    {
        // The getter returns null both for a missing ID and for a stored null entry. Only
        // Entries.ContainsKey tells the two apart.
        get => Entries.TryGetValue(id, out var s) ? s : null;
        set => Entries[id] = value;
    }

    // ---- read ----

    public static Fmg Read(byte[] data)
    {
        var r = new Reader(data, "FMG");
        if (r.U8(0) != 0x00 || r.U8(1) != 0x00 || r.U8(2) != 0x02 || r.U8(3) != 0x00)
            throw new InvalidDataException("FMG: not a little-endian version-2 FMG");
        if (r.U32(8) != 0x01) throw new InvalidDataException("FMG: text is not UTF-16");

        // The checked casts throw OverflowException for counts above int.MaxValue rather than
        // wrapping to negative.
        int groupCount = checked((int)r.U32(0x0C)), entryCount = checked((int)r.U32(0x10));
        long offsets = (long)r.U64(0x18);
        // For example, 3 groups place the offset table at 0x28 + 0x30 = 0x58.
        if (offsets != 0x28 + 0x10 * groupCount)
            throw new InvalidDataException("FMG: string-offset table is not after the groups");

        var fmg = new Fmg();
        int covered = 0;
        for (int k = 0; k < groupCount; k++)
        {
            long g = 0x28 + 0x10 * k;
            int first = r.I32(g), low = r.I32(g + 4), high = r.I32(g + 8);
            // Requiring first to equal the running count forces group k's rows to follow group
            // k-1's. For example, IDs 10..12 use rows 0..2, so the next group must have first = 3.
            if (first != covered || high < low)
                throw new InvalidDataException($"FMG: group {k} is malformed");
            for (int id = low; id <= high; id++)
            {
                // The row index is id - low + first; with low 10 and first 3, ID 11 reads row 4.
                ulong offset = r.U64(offsets + 8L * (id - low + first));
                fmg.Entries[id] = offset == 0 ? null : r.Utf16((long)offset).Text;
                covered++;
            }
        }

        if (covered != entryCount)
            throw new InvalidDataException($"FMG: groups cover {covered} entries, header says {entryCount}");
        return fmg;
    }

    // ---- write ----

    public byte[] Write()
    {
        // One group per maximal ascending run of the sorted keys.
        var ids = Entries.Keys.ToList();
        var groups = new List<(int Index, int Low, int High)>();
        for (int k = 0; k < ids.Count; k++)
        {
            // Keys 5, 6, 7, 10 give groups (0, 5, 7) and (3, 10, 10), where each first index is
            // the key's position in the sorted list.
            if (groups.Count > 0 && ids[k] == groups[^1].High + 1) groups[^1] = groups[^1] with { High = ids[k] };
            else groups.Add((k, ids[k], ids[k]));
        }

        long offsets = 0x28 + 0x10 * groups.Count;
        // With 2 groups and 4 IDs, the rows start at 0x48 and the strings at 0x48 + 32 = 0x68.
        long stringsBase = offsets + 8L * ids.Count;
        var strings = new Writer();
        var rows = new Writer();
        foreach (var text in Entries.Values)
        {
            // Offset 0 is written only for null, and no string bytes are added. This is what makes
            // Read return null, while empty text still gets a real offset.
            if (text == null) rows.U64(0);
            else
            {
                rows.U64(checked((ulong)(stringsBase + strings.Position)));
                strings.Utf16(text);
            }
        }

        var body = new Writer();
        foreach (var (index, low, high) in groups)
        {
            body.I32(index);
            body.I32(low);
            body.I32(high);
            // The fourth group field is written as zero; Read does not look at it.
            body.I32(0);
        }
        body.Bytes(rows.ToArray());
        body.Bytes(strings.ToArray());

        long size = 0x28 + body.Position; // strings are at the very end, nothing after them
        var file = new Writer();
        file.Bytes([0x00, 0x00, 0x02, 0x00]);
        file.U32(checked((uint)size));
        file.Bytes([0x01, 0, 0, 0]);
        file.U32((uint)groups.Count);
        file.U32((uint)ids.Count);
        // Read does not inspect this word or the size field.
        file.U32(0xFF);
        file.U64((ulong)offsets);
        // Eight zero bytes finish the 0x28-byte header, so body offsets match the offsets
        // precomputed above.
        file.U64(0);
        file.Bytes(body.ToArray());
        return file.ToArray();
    }
}
