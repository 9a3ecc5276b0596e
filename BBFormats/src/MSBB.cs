using System.Text;

namespace BBFormats;

/// <summary>A .msbb map file: four tables -- models, events, regions and parts.</summary>
/// <remarks>
/// The references between rows are indices into the tables and are renumbered when parts are added or removed.
/// </remarks>
public sealed class Msbb
{
    /// <summary>The model table.</summary>
    public IReadOnlyList<MsbModel> Models => models;

    /// <summary>The event table, opaque rows included.</summary>
    public IReadOnlyList<MsbEvent> Events => events;

    /// <summary>The region table.</summary>
    public IReadOnlyList<MsbRegion> Regions => regions;

    /// <summary>The part table.</summary>
    public IReadOnlyList<MsbPart> Parts => parts;

    /// <summary>The DCX wrapper of the file as read, or null when it was read without one.</summary>
    public DcxTemplate? DcxTemplate { get; set; }

    private readonly List<MsbModel> models = [];
    private readonly List<MsbEvent> events = [];
    private readonly List<MsbRegion> regions = [];
    private readonly List<MsbPart> parts = [];

    /// <summary>
    /// One cross reference field: in the header ('h'), common ('c') or type ('t') block of the rows of an owner
    /// type (-2: any type), Count slots of Width bytes, each holding an index into a table.
    /// A reference marked CollisionSublist holds an index among the parts whose type is Collision.
    /// </summary>
    private sealed record Ref(MsbTable From, int OwnerType, char Block, int Offset, int Width, int Count,
        MsbTable To, bool CollisionSublist = false);

    private static readonly byte[] FileHeader = Convert.FromHexString("4D5342200100000010000000000001FF");

    private static readonly string[] TableNames =
        ["MODEL_PARAM_ST", "EVENT_PARAM_ST", "POINT_PARAM_ST", "PARTS_PARAM_ST"];

    private static readonly Ref[] References =
    [
        // part -> model
        new(MsbTable.Parts, -2, 'h', 12, 4, 1, MsbTable.Models),
        // event -> part or region
        new(MsbTable.Events, -2, 'c', 0, 4, 1, MsbTable.Parts),
        new(MsbTable.Events, -2, 'c', 4, 4, 1, MsbTable.Regions),
        new(MsbTable.Events, MsbEventType.Treasure, 't', 8, 4, 1, MsbTable.Parts),
        new(MsbTable.Events, MsbEventType.Generator, 't', 48, 4, MsbGeneratorBlock.RegionSlots, MsbTable.Regions),
        new(MsbTable.Events, MsbEventType.Generator, 't', 80, 4, MsbGeneratorBlock.PartSlots, MsbTable.Parts),
        new(MsbTable.Events, MsbEventType.ObjectAction, 't', 4, 4, 1, MsbTable.Parts),
        new(MsbTable.Events, MsbEventType.Resurrection, 't', 0, 4, 1, MsbTable.Regions),
        new(MsbTable.Events, MsbEventType.Wind, 't', 4, 4, 1, MsbTable.Regions),
        new(MsbTable.Events, MsbEventType.PatrolRoute, 't', 16, 2, 32, MsbTable.Regions),
        new(MsbTable.Events, MsbEventType.Platoon, 't', 16, 4, 32, MsbTable.Parts),
        // part -> part or region
        new(MsbTable.Parts, MsbPartType.Object, 't', 8, 4, 1, MsbTable.Parts),
        new(MsbTable.Parts, MsbPartType.DummyObject, 't', 8, 4, 1, MsbTable.Parts),
        new(MsbTable.Parts, MsbPartType.Enemy, 't', 28, 4, 1, MsbTable.Parts),
        new(MsbTable.Parts, MsbPartType.DummyEnemy, 't', 28, 4, 1, MsbTable.Parts),
        new(MsbTable.Parts, MsbPartType.Enemy, 't', 40, 2, 8, MsbTable.Regions),
        new(MsbTable.Parts, MsbPartType.DummyEnemy, 't', 40, 2, 8, MsbTable.Regions),
        // connect collision -> collision part, indexed among the Collision parts
        new(MsbTable.Parts, MsbPartType.ConnectCollision, 't', 0, 4, 1, MsbTable.Parts, true)
    ];

    private IEnumerable<(Ref Ref, byte[] Block, int Byte)> Slots()
    {
        return OwnedSlots().Select(x => (x.Ref, x.Block, x.Byte));
    }

    private IEnumerable<(Ref Ref, object Owner, byte[] Block, int Byte)> OwnedSlots()
    {
        foreach (var r in References)
        {
            if (r.From == MsbTable.Parts)
            {
                foreach (var p in parts)
                {
                    // An OwnerType of -2 matches every row type. Any other value matches only rows
                    // of exactly that type.
                    if (r.OwnerType != -2 && p.Type != r.OwnerType)
                        continue;
                    var block = r.Block == 'h' ? p.Header : p.TypeBlock;
                    if (block is null)
                        continue;
                    for (int i = 0; i < r.Count; i++)
                        yield return (r, p, block, r.Offset + i * r.Width);
                }
            }
            else
            {
                foreach (var e in events)
                {
                    // Opaque rows have no parsed type block, so only the any-type common-block
                    // references apply to them. Those are addressed inside the opaque bytes.
                    if (e.Opaque is not null)
                    {
                        // only the common block's fields are read from an opaque row
                        if (r.OwnerType == -2 && r.Block == 'c')
                            for (int i = 0; i < r.Count; i++)
                                yield return (r, e, e.Opaque, e.CommonAt + r.Offset + i * r.Width);
                        continue;
                    }
                    if (r.OwnerType != -2 && e.Type != r.OwnerType)
                        continue;
                    var block = r.Block == 'c' ? e.Common : e.TypeBlock;
                    for (int i = 0; i < r.Count; i++)
                        yield return (r, e, block, r.Offset + i * r.Width);
                }
            }
        }
    }

    /// <summary>
    /// Yields every cross reference with its owning MsbEvent or MsbPart, a label of its slot, and the row it
    /// points at: the MsbModel, MsbPart or MsbRegion, or for a collision reference the Collision part it names.
    /// </summary>
    /// <remarks>Slots holding a negative index are skipped; an index past its table throws.</remarks>
    public IEnumerable<(object Owner, string Slot, object? Target)> ResolveReferences()
    {
        // Collision-sublist slots hold an ordinal among the type-5 parts, not a part-table index.
        // With part types [0,5,8,5], slot 1 names the part at index 3.
        var collisions = parts.Where(p => p.Type == MsbPartType.Collision).ToList();
        foreach (var (r, owner, block, offset) in OwnedSlots())
        {
            int slot = GetSlot(block, offset, r.Width);
            if (slot < 0)
                continue;
            object? target = r.CollisionSublist ? collisions[slot] : r.To switch
            {
                MsbTable.Models => models[slot],
                MsbTable.Parts => parts[slot],
                MsbTable.Regions => regions[slot],
                _ => throw new InvalidOperationException(),
            };
            yield return (owner, $"{r.From}[{r.OwnerType}].{r.Block}+0x{offset:X}", target);
        }
    }

    private static int GetSlot(byte[] b, int o, int width)
    {
        // Width 4 reads a 32-bit slot. Any other width reads a 16-bit slot.
        return width == 4 ? BlockBytes.I32(b, o) : BlockBytes.I16(b, o);
    }

    private static void SetSlot(byte[] b, int o, int width, int v)
    {
        if (width == 4)
            BlockBytes.I32(b, o, v);
        else
            BlockBytes.I16(b, o, checked((short)v));
    }

    // shifts every reference to renumbered rows of a table; slots listing no row are left alone
    private void Renumber(MsbTable table, bool collisionSublist, Func<int, int> map)
    {
        // The slots are collected before any is rewritten. Each slot is then mapped exactly once.
        foreach (var (r, block, o) in Slots().ToList())
        {
            if (r.To != table || r.CollisionSublist != collisionSublist)
                continue;
            int slot = GetSlot(block, o, r.Width);
            // A negative slot means no row is referenced, and it keeps its value.
            if (slot >= 0)
                SetSlot(block, o, r.Width, map(slot));
        }
    }

    // index among type-5 parts of the part at a part-table index
    private int CollisionOrdinal(int partIndex)
    {
        int n = 0;
        for (int i = 0; i < partIndex; i++)
            if (parts[i].Type == MsbPartType.Collision)
                n++;
        return n;
    }

    // where a row of a type goes: after the rows of that type and lower ones, or at the end for a negative type
    private static int GroupEnd(IReadOnlyList<int> types, int type)
    {
        if (type < 0)
            return types.Count;
        int i = 0;
        // The scan stops at the first negative type, so negative-type rows always stay after the
        // non-negative groups. A new row is placed after the last row of its own type or any lower
        // type. For types [0,0,2,-1], a new type 1 goes at index 2.
        while (i < types.Count && types[i] >= 0 && types[i] <= type)
            i++;
        return i;
    }

    /// <summary>
    /// Adds a model, keeping models grouped by ascending type, and returns its index.
    /// </summary>
    /// <remarks>References to models at or after the new index are renumbered.</remarks>
    public int AddModel(MsbModel model)
    {
        int at = GroupEnd(models.Select(m => m.Type).ToList(), model.Type);
        models.Insert(at, model);
        Renumber(MsbTable.Models, false, v => v >= at ? v + 1 : v);
        return at;
    }

    /// <summary>
    /// Adds an event, keeping events grouped by ascending type with the negative types after the others, and
    /// returns its index. Opaque events are not accepted.
    /// </summary>
    public int AddEvent(MsbEvent ev)
    {
        if (ev.Opaque is not null)
            throw new InvalidOperationException("MSBB: opaque events cannot be added");
        // Opaque events count as type -1 here, the same way CheckOrder sees them in Write.
        int at = GroupEnd(events.Select(e => e.Opaque is null ? e.Type : -1).ToList(), ev.Type);
        events.Insert(at, ev);
        return at;
    }

    /// <summary>Adds a region at the end of the region table and returns its index. The indices of the other
    /// regions do not change.</summary>
    public int AddRegion(MsbRegion region)
    {
        regions.Add(region);
        return regions.Count - 1;
    }

    /// <summary>
    /// Adds a part, keeping parts grouped by ascending type with the negative types after the others, and
    /// returns its index. References to parts at or after the new index are renumbered, and a new Collision
    /// part also renumbers the references indexed among the Collision parts.
    /// </summary>
    public int AddPart(MsbPart part)
    {
        int at = GroupEnd(parts.Select(p => p.Type).ToList(), part.Type);
        // The ordinal must be counted before the insert. It counts the type-5 parts ahead of the
        // new position, which becomes the new part's own ordinal. With part types [0,5,5,8], a new
        // type 5 goes at index 3 with ordinal 2.
        int collisionAt = part.Type == MsbPartType.Collision ? CollisionOrdinal(at) : -1;
        parts.Insert(at, part);
        // Plain part references and collision-ordinal references are renumbered separately. An
        // insert shifts part indices at or after 'at', but it shifts collision ordinals only when
        // the new part is itself type 5.
        Renumber(MsbTable.Parts, false, v => v >= at ? v + 1 : v);
        if (collisionAt >= 0)
            Renumber(MsbTable.Parts, true, v => v >= collisionAt ? v + 1 : v);
        return at;
    }

    /// <summary>Removes a part, renumbering references to the parts after it. Throws InvalidOperationException
    /// when a reference still points at the part.</summary>
    public void RemovePart(int index)
    {
        var p = parts[index];
        // The ordinal is taken while the part is still in the table. After removal the same count
        // would describe a different part.
        int collisionAt = p.Type == MsbPartType.Collision ? CollisionOrdinal(index) : -1;
        // Every slot is checked before anything changes, so a part that is still referenced leaves
        // the tables untouched when this throws.
        foreach (var (r, block, o) in Slots())
        {
            if (r.To != MsbTable.Parts)
                continue;
            int slot = GetSlot(block, o, r.Width);
            if ((!r.CollisionSublist && slot == index) || (r.CollisionSublist && collisionAt >= 0 && slot == collisionAt))
                throw new InvalidOperationException("MSBB: part " + p.Name + " is still referenced");
        }
        parts.RemoveAt(index);
        // No slot holds 'index' any more, because the loop above would have thrown. So only later
        // indices need shifting down. Slots holding -1 are left as they are.
        Renumber(MsbTable.Parts, false, v => v > index ? v - 1 : v);
        if (collisionAt >= 0)
            Renumber(MsbTable.Parts, true, v => v > collisionAt ? v - 1 : v);
    }

    /// <summary>
    /// Readable labels for a list of names: every name shared with an earlier one gets " {n}" appended,
    /// n counting occurrences from 2, and an empty name always gets " {n}" appended, n counting from 1.
    /// </summary>
    public static IReadOnlyList<string> Labels(IEnumerable<string> names)
    {
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        var labels = new List<string>();
        foreach (string name in names)
        {
            int n = seen.GetValueOrDefault(name) + 1;
            seen[name] = n;
            // For example, ["a","a",""] gives "a", "a {2}" and " {1}". A lone empty name still
            // gets " {1}".
            labels.Add(name.Length == 0 || n > 1 ? $"{name} {{{n}}}" : name);
        }
        return labels;
    }

    /// <summary>Readable labels of the parts. See Labels.</summary>
    public IReadOnlyList<string> PartLabels() => Labels(parts.Select(p => p.Name));

    /// <summary>Readable labels of the regions. See Labels.</summary>
    public IReadOnlyList<string> RegionLabels() => Labels(regions.Select(r => r.Name));

    /// <summary>The index of the part with the given readable label. Throws KeyNotFoundException when none has
    /// it.</summary>
    public int PartIndexByLabel(string label) => IndexOfLabel(PartLabels(), label, "part");

    /// <summary>The index of the region with the given readable label. See PartIndexByLabel.</summary>
    public int RegionIndexByLabel(string label) => IndexOfLabel(RegionLabels(), label, "region");

    private static int IndexOfLabel(IReadOnlyList<string> labels, string label, string what)
    {
        for (int i = 0; i < labels.Count; i++)
            if (labels[i] == label)
                return i;
        // The first row whose label matches is returned.
        throw new KeyNotFoundException($"MSBB: no {what} labelled '{label}'");
    }

    /// <summary>Name of the part at an index, or null when the index is negative.</summary>
    public string? PartName(int index) => index < 0 ? null : parts[index].Name;

    /// <summary>Name of the region at an index, as PartName.</summary>
    public string? RegionName(int index) => index < 0 ? null : regions[index].Name;

    /// <summary>Name of the model at an index, as PartName.</summary>
    public string? ModelName(int index) => index < 0 ? null : models[index].Name;

    /// <summary>Name of the model of a part, or null when it has none.</summary>
    public string? ModelNameOf(MsbPart part) => ModelName(part.ModelIndex);

    /// <summary>The kind of a part from its type value: e.g. "ConnectCollision", "Collision", "Navmesh".</summary>
    public static string PartKind(int type) => type switch
    {
        MsbPartType.MapPiece => "MapPiece",
        MsbPartType.Object => "Object",
        MsbPartType.Enemy => "Enemy",
        MsbPartType.Player => "Player",
        MsbPartType.Collision => "Collision",
        MsbPartType.Navmesh => "Navmesh",
        MsbPartType.DummyObject => "DummyObject",
        MsbPartType.DummyEnemy => "DummyEnemy",
        MsbPartType.ConnectCollision => "ConnectCollision",
        _ => "Other",
    };

    /// <summary>The shape of a region from its shape value: Point, Circle, Sphere, Cylinder, Box, or Unknown.</summary>
    public static string ShapeKind(int shape) => shape switch
    {
        MsbRegion.Point => "Point",
        MsbRegion.Circle => "Circle",
        MsbRegion.Sphere => "Sphere",
        MsbRegion.Cylinder => "Cylinder",
        MsbRegion.Box => "Box",
        _ => "Unknown",
    };

    /// <summary>The index of the part with a name. Throws when names are not unique or none has it.</summary>
    public int PartIndex(string name) => Unique(parts.Select(p => p.Name).ToList(), name, "part");

    /// <summary>The index of the region with a name. Throws when names are not unique or none has it.</summary>
    public int RegionIndex(string name) => Unique(regions.Select(r => r.Name).ToList(), name, "region");

    /// <summary>The index of the model with a name. Throws when names are not unique or none has it.</summary>
    public int ModelIndex(string name) => Unique(models.Select(m => m.Name).ToList(), name, "model");

    private static int Unique(List<string> names, string name, string what)
    {
        int found = -1;
        for (int i = 0; i < names.Count; i++)
        {
            if (names[i] == name)
            {
                // A second match throws, even though a first match was already found.
                if (found >= 0)
                    throw new InvalidDataException($"MSBB: {what} name '{name}' is not unique");
                found = i;
            }
        }
        if (found < 0)
            throw new KeyNotFoundException($"MSBB: no {what} named '{name}'");
        return found;
    }

    /// <summary>Reads a .msbb from disk: a DCX file is decompressed with its wrapper kept.</summary>
    public static Msbb Read(string path) => ReadFile(File.ReadAllBytes(path));

    /// <summary>Reads a .msbb from a byte array: a DCX file is decompressed with its wrapper kept.</summary>
    public static Msbb ReadFile(byte[] file)
    {
        // Data that is not DCX is read directly, and DcxTemplate stays null.
        if (!Dcx.IsDcx(file))
            return Read(file);
        var msbb = Read(Dcx.Decompress(file, out var d));
        msbb.DcxTemplate = d;
        return msbb;
    }

    /// <summary>Reads an .msbb from a byte array.</summary>
    public static Msbb Read(byte[] data)
    {
        var r = new Reader(data, "MSBB");
        if (!data.AsSpan(0, 16).SequenceEqual(FileHeader))
            throw new InvalidDataException("MSBB: unexpected file header");
        var msbb = new Msbb();
        long table = 16;
        for (int t = 0; t < 4; t++)
        {
            // A zero next-table offset before the fourth table means the file has fewer tables
            // than the four fixed names require.
            if (table == 0)
                throw new InvalidDataException("MSBB: fewer than four tables");
            if (r.U32(table) != 3)
                throw new InvalidDataException("MSBB: table version is not 3");
            // The table's offset list has one more entry than there are rows, because its last
            // entry points at the next table. So rows = offsets - 1, and a count of 0 gives -1
            // rows, which makes the Range call throw.
            int rows = checked((int)r.U32(table + 4)) - 1; // the last offset is the next table, so rows = offsets - 1
            string name = r.Utf16((long)r.U64(table + 8)).Text;
            if (name != TableNames[t])
                throw new InvalidDataException($"MSBB: table {t} is {name}, expected {TableNames[t]}");
            var offs = Enumerable.Range(0, rows).Select(i => (long)r.U64(table + 16 + 8L * i)).ToList();
            long end = (long)r.U64(table + 16 + 8L * rows);
            for (int i = 0; i < rows; i++)
            {
                long block = offs[i];
                // A row ends where the next row begins. The last row ends at the next table, or at
                // the end of the data when this is the last table and its next-table offset is 0.
                long blockEnd = i + 1 < rows ? offs[i + 1] : (end != 0 ? end : data.Length);
                switch (t)
                {
                    case 0: msbb.models.Add(ReadModel(r, block)); break;
                    case 1: msbb.events.Add(ReadEvent(r, data, block, blockEnd)); break;
                    case 2: msbb.regions.Add(ReadRegion(r, block, blockEnd)); break;
                    default: msbb.parts.Add(ReadPart(r, block, blockEnd)); break;
                }
            }
            // Only the last table may have a next-table offset of 0. An earlier 0 ends the chain,
            // and the check at the top of the loop rejects it.
            table = end;
        }
        return msbb;
    }

    private static MsbModel ReadModel(Reader r, long s)
    {
        // The model name comes from the offset at +0 and the sib path from the offset at +16. Both
        // are relative to the row's start.
        return new(r.I32(s + 8), r.Utf16(s + (long)r.U64(s)).Text, r.Utf16(s + (long)r.U64(s + 16)).Text);
    }

    private static MsbEvent ReadEvent(Reader r, byte[] data, long s, long e)
    {
        int type = r.I32(s + 12);
        string name = r.Utf16(s + (long)r.U64(s)).Text;
        if (type < 0)
            // rows of a negative type are kept whole
            return new(name, r.U32(s + 8), type, new byte[16], [])
            {
                Opaque = r.Slice(s, e - s),
            };
        long commonOffset = s + (long)r.U64(s + 24), typeOffset = s + (long)r.U64(s + 32);
        int size = EventTypeSize(type);
        return new(name, r.U32(s + 8), type, r.Slice(commonOffset, 16), r.Slice(typeOffset, size))
        {
            Reserved14 = r.U32(s + 20),
        };
    }

    private static MsbRegion ReadRegion(Reader r, long s, long e)
    {
        string name = r.Utf16(s + (long)r.U64(s)).Text;
        if (r.U32(s + 8) != 0)
            throw new InvalidDataException("MSBB: region with a subtype");
        long shapeDataOffset = (long)r.U64(s + 64);
        int shape = r.I32(s + 16);
        return new(name, r.Slice(s + 16, 32), r.Slice(s + (long)r.U64(s + 48), 4), r.Slice(s + (long)r.U64(s + 56), 4),
            shapeDataOffset == 0 ? [] : r.Slice(s + shapeDataOffset, MsbRegion.ShapeSize(shape)),
            r.Slice(s + (long)r.U64(s + 72), 4));
    }

    private static MsbPart ReadPart(Reader r, long s, long e)
    {
        long B(int field) => (long)r.U64(s + field);
        int type = r.I32(s + 20);
        long typeOffset = B(184), gparamOffset = B(192), extraOffset = B(200);
        return new(r.Utf16(s + B(0)).Text, r.Utf16(s + B(8)).Text, r.Utf16(s + B(32)).Text,
            HeaderWithoutSib(r.Slice(s + 16, 160)), r.Slice(s + B(176), 16),
            typeOffset == 0 ? null : r.Slice(s + typeOffset, PartTypeSize(type)),
            gparamOffset == 0 ? null : r.Slice(s + gparamOffset, 32),
            extraOffset == 0 ? null : r.Slice(s + extraOffset, 80));
    }

    // the header with its sib path offset (at +0x10 of the header) cleared; it is set again when written
    private static byte[] HeaderWithoutSib(byte[] h)
    {
        // The sib path offset is only meaningful within the row it was read from. It is cleared
        // here, and WritePart writes the offset computed for the new layout.
        Array.Clear(h, 16, 8);
        return h;
    }

    private static int EventTypeSize(int type) => type switch
    {
        MsbEventType.Sound or MsbEventType.Sfx or MsbEventType.Tutorial => 8,
        MsbEventType.Treasure or MsbEventType.PatrolRoute => 80,
        MsbEventType.Generator => 256,
        MsbEventType.ObjectAction => 24,
        MsbEventType.Resurrection or MsbEventType.MapOffset or MsbEventType.NavmeshBank
            or MsbEventType.Wind or MsbEventType.DarknessLock or MsbEventType.SummonPoint => 16,
        MsbEventType.EnvLight => 32,
        MsbEventType.Platoon => 144,
        _ => throw new InvalidDataException($"MSBB: unknown event type {type}"),
    };

    private static int PartTypeSize(int type) => type switch
    {
        MsbPartType.MapPiece or MsbPartType.Navmesh => 8,
        MsbPartType.Object or MsbPartType.DummyObject => 32,
        MsbPartType.Enemy or MsbPartType.DummyEnemy => 64,
        MsbPartType.Player or MsbPartType.ConnectCollision => 16,
        MsbPartType.Collision => 24,
        _ => throw new InvalidDataException($"MSBB: part type {type} has no known type block"),
    };

    // rounds up to a multiple of 8 or of 4
    private static long Align8(long x) => (x + 7) / 8 * 8;

    private static long Align4(long x) => (x + 3) / 4 * 4;

    /// <summary>Serializes the .msbb.</summary>
    public byte[] Write()
    {
        CheckOrder("model", models.Select(m => m.Type).ToList());
        CheckOrder("event", events.Select(e => e.Opaque is null ? e.Type : -1).ToList());
        CheckOrder("part", parts.Select(p => p.Type).ToList());
        CheckReferences();
        // This counts how many parts use each model. PerType keeps table order, so i is the
        // model's table index, the same index that ModelIndex holds.
        var instances = new int[models.Count];
        foreach (var p in parts)
            if (p.ModelIndex >= 0)
                instances[p.ModelIndex]++;
        var tables = new List<List<byte[]>>
        {
            PerType(models, m => m.Type).Select((x, i) => WriteModel(x.Item, x.Index, instances[i])).ToList(),
            PerType(events, e => e.Type).Select(x => WriteEvent(x.Item, x.Index)).ToList(),
            regions.Select(WriteRegion).ToList(),
            PerType(parts, p => p.Type).Select(x => WritePart(x.Item, x.Index)).ToList(),
        };
        var w = new Writer();
        w.Bytes(FileHeader);
        for (int t = 0; t < 4; t++)
        {
            var rows = tables[t];
            // The table header is 16 bytes (version, count, name offset), followed by one 8-byte
            // offset per row and the 8-byte next-table offset. The name begins after these. For a
            // table at 16 with 2 rows: 16+16+16+8 = 56.
            long offsets = w.Position + 16 + 8L * rows.Count + 8;
            var name = Encoding.Unicode.GetBytes(TableNames[t] + "\0");
            long next = Align8(offsets + name.Length);
            w.U32(3);
            // The count includes the next-table offset, matching the "offsets - 1" rule in Read.
            w.U32(checked((uint)rows.Count + 1));
            w.U64((ulong)offsets);
            foreach (var row in rows)
            {
                w.U64((ulong)next);
                next += row.Length;
            }
            // The last table writes 0 here. Read treats 0 as the end of the tables and, for the
            // last row, as the end of the data.
            w.U64((ulong)(t == 3 ? 0 : next));
            w.Bytes(name);
            w.PadTo(8);
            foreach (var row in rows)
                w.Bytes(row);
        }
        return w.ToArray();
    }

    /// <summary>Serializes the .msbb as a DCX file, with the wrapper it was read with.</summary>
    public byte[] WriteDcx() => Dcx.Compress(Write(), DcxTemplate.GetValueOrDefault());

    /// <summary>Serializes the .msbb to a DCX file at the given path.</summary>
    public void Write(string path)
    {
        File.WriteAllBytes(path, WriteDcx());
    }

    private static IEnumerable<(T Item, int Index)> PerType<T>(List<T> items, Func<T, int> type)
    {
        var seen = new Dictionary<int, int>();
        foreach (var x in items)
        {
            int t = type(x);
            // Each row gets its index among the rows of the same type, counted in table order.
            // Types [0,0,2,0] give 0,1,0,2.
            int i = seen.GetValueOrDefault(t);
            seen[t] = i + 1;
            yield return (x, i);
        }
    }

    private static void CheckOrder(string what, List<int> types)
    {
        // The rule is that a non-decreasing run of non-negative types comes first, followed only
        // by negative types. [0,0,2,-1] passes, while [0,-1,2] and [2,0] fail.
        int n = types.TakeWhile(t => t >= 0).Count();
        if (types.Take(n).Zip(types.Take(n).Skip(1)).Any(p => p.First > p.Second) || types.Skip(n).Any(t => t >= 0))
            throw new InvalidDataException($"MSBB: {what} table must be grouped by ascending type with -1 last (use Add{what[..1].ToUpperInvariant()}{what[1..]})");
    }

    // every reference must be -1 or point at a row of its table
    private void CheckReferences()
    {
        int collisions = parts.Count(p => p.Type == MsbPartType.Collision);
        foreach (var (r, block, o) in Slots())
        {
            int t, slot = GetSlot(block, o, r.Width);
            if (r.CollisionSublist)
                t = collisions;
            else
                t = r.To switch { MsbTable.Models => models.Count, MsbTable.Parts => parts.Count, MsbTable.Regions => regions.Count, _ => 0 };
            // The value -1 is allowed and means the slot references nothing. For collision-sublist
            // slots, the bound is the number of type-5 parts, not the table size.
            if (slot < -1 || slot >= t)
                throw new InvalidDataException($"MSBB: a {r.From} reference at +0x{o:X} points to {r.To} {slot}, past {t}");
        }
    }

    private static byte[] WriteModel(MsbModel m, int typeIndex, int instances)
    {
        var w = new Writer();
        // The header is 40 bytes. The name follows at 40, and the sib path at 40 + 2*(name length
        // + 1). The name "m1" puts the sib path at 46.
        long name = 40 + 2 * (m.Name.Length + 1);
        w.U64(40);
        w.I32(m.Type);
        w.I32(typeIndex);
        w.U64((ulong)name);
        w.I32(instances);
        w.U32(0);
        w.U64(0);
        w.Utf16(m.Name);
        w.Utf16(m.SibPath);
        w.PadTo(8);
        return w.ToArray();
    }

    private static byte[] WriteEvent(MsbEvent e, int typeIndex)
    {
        if (e.Opaque is not null)
            return e.Opaque;
        // The common block begins at the name's end aligned to 8, and the type block follows 16
        // bytes later. The name "ab" ends at 46, so common is at 48 and the type block at 64.
        long name = Align8(40 + 2 * (e.Name.Length + 1));
        var w = new Writer();
        w.U64(40);
        w.U32(e.EventId);
        w.I32(e.Type);
        w.I32(typeIndex);
        w.U32(e.Reserved14);
        w.U64((ulong)name);
        w.U64((ulong)(name + 16));
        w.Utf16(e.Name);
        w.Zeros(name - w.Position);
        if (e.Common.Length != 16 || e.TypeBlock.Length != EventTypeSize(e.Type))
            throw new InvalidDataException("MSBB: event " + e.Name + " blocks have the wrong size");
        w.Bytes(e.Common);
        w.Bytes(e.TypeBlock);
        w.PadTo(8);
        return w.ToArray();
    }

    private static byte[] WriteRegion(MsbRegion g, int index)
    {
        // The header is 80 bytes. The name ends aligned to 4, BlockA sits at that point, and
        // BlockB follows 4 bytes later. Shape data starts at the next multiple of 8. When there is
        // no shape data, the shape offset is 0 and the trailing 4 bytes sit where the shape data
        // would have begun.
        long name = Align4(80 + 2 * (g.Name.Length + 1));
        long block = name + 4;
        long shapeStart = Align8(block + 4);
        long shape = g.ShapeData.Length == 0 ? 0 : shapeStart;
        long trailing = shape == 0 ? shapeStart : shape + g.ShapeData.Length;
        if (g.ShapeData.Length != MsbRegion.ShapeSize(g.Shape))
            throw new InvalidDataException("MSBB: region " + g.Name + " shape data does not match its shape");
        var w = new Writer();
        w.U64(80);
        w.U32(0);
        w.I32(index);
        w.Bytes(g.Header);
        w.U64((ulong)name);
        w.U64((ulong)block);
        w.U64((ulong)shape);
        w.U64((ulong)trailing);
        w.Utf16(g.Name);
        w.Zeros(name - w.Position);
        w.Bytes(g.BlockA);
        w.Bytes(g.BlockB);
        w.Zeros(shapeStart - w.Position);
        w.Bytes(g.ShapeData);
        w.Bytes(g.Trailing);
        w.PadTo(8);
        return w.ToArray();
    }

    private static byte[] WritePart(MsbPart p, int typeIndex)
    {
        long comment = 208;
        long name = comment + 2 * (p.Comment.Length + 1);
        long sib = name + 2 * (p.Name.Length + 1);
        long end = sib + 2 * (p.SibPath.Length + 1);
        // The header is 208 bytes (two offsets, 160 header bytes, four offsets). The entity block
        // starts at the strings' end aligned to 8, but never before 268.
        long entity = Math.Max(268, Align8(end)), next = entity + 16, type = 0, gparam = 0, extra = 0;
        if (p.TypeBlock is not null)
        {
            if (p.TypeBlock.Length != PartTypeSize(p.Type))
                throw new InvalidDataException("MSBB: part " + p.Name + " type block size");
            // A type-0 block follows the entity block directly. All other type blocks are aligned
            // to 8.
            type = p.Type == MsbPartType.MapPiece ? next : Align8(next);
            next = type + p.TypeBlock.Length;
        }
        if (p.Gparam is not null)
        {
            gparam = Align8(next);
            next = gparam + 32;
        }
        if (p.Extra is not null)
        {
            extra = Align8(next);
            next = extra + 80;
        }
        var header = (byte[])p.Header.Clone();
        // Header +8 holds the row's index within its type, and it is rewritten from the current
        // order. Negative types keep the value they were read with.
        if (p.Type >= 0)
            BlockBytes.I32(header, 8, typeIndex);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(16), (ulong)sib);
        var w = new Writer();
        w.U64((ulong)comment);
        w.U64((ulong)name);
        w.Bytes(header);
        w.U64((ulong)entity);
        w.U64((ulong)type);
        w.U64((ulong)gparam);
        w.U64((ulong)extra);
        w.Utf16(p.Comment);
        w.Utf16(p.Name);
        w.Utf16(p.SibPath);
        w.Zeros(entity - w.Position);
        w.Bytes(p.Entity);
        if (p.TypeBlock is not null)
        {
            w.Zeros(type - w.Position);
            w.Bytes(p.TypeBlock);
        }
        if (p.Gparam is not null)
        {
            w.Zeros(gparam - w.Position);
            w.Bytes(p.Gparam);
        }
        if (p.Extra is not null)
        {
            w.Zeros(extra - w.Position);
            w.Bytes(p.Extra);
        }
        w.PadTo(8);
        return w.ToArray();
    }
}
