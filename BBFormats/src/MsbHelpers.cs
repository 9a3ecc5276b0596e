/*
 * Gives typed access to the raw byte blocks of map parts and events by reading and writing fixed
 * offsets through BlockBytes, so every setter changes the arrays in place. MsbPart holds the
 * blocks and reads its transform, ids and groups from Header; each block struct checks the
 * record's type (for parts, also the type block's length) and then keeps a reference to that
 * record's TypeBlock array. Any struct copy edits the same part or event, but a struct made before
 * TypeBlock is replaced keeps the old array. NewEnemy builds an enemy's blocks from scratch, and
 * Clone copies every array so the copy edits apart from the original.
 */
using System;
using System.Linq;
using System.Numerics;

namespace BBFormats;

// The opaque slots of an MSBB part, with the managed fields of those the generic format reads.
// Instance id, type, model, transform and groups live in the header; the enemy or object fields
// in the type block.
public sealed class MsbPart(string comment, string name, string sibPath,
                            byte[] header, byte[] entity, byte[] typeBlock, byte[] gparam, byte[] extra)
{
    public string Comment { get; set; } = comment;
    public string Name { get; set; } = name;
    public string SibPath { get; set; } = sibPath;
    public byte[] Header { get; set; } = header;
    public byte[] Entity { get; set; } = entity;
    public byte[] TypeBlock { get; set; } = typeBlock;
    public byte[] Gparam { get; set; } = gparam;
    public byte[] Extra { get; set; } = extra;

    public int InstanceId { get => BlockBytes.I32(Header, 0); set => BlockBytes.I32(Header, 0, value); }
    public int Type => BlockBytes.I32(Header, 4);
    public int ModelIndex { get => BlockBytes.I32(Header, 12); set => BlockBytes.I32(Header, 12, value); }
    public Vector3 Position { get => BlockBytes.Vec3(Header, 24); set => BlockBytes.Vec3(Header, 24, value); }
    public Vector3 Rotation { get => BlockBytes.Vec3(Header, 36); set => BlockBytes.Vec3(Header, 36, value); }
    public Vector3 Scale { get => BlockBytes.Vec3(Header, 48); set => BlockBytes.Vec3(Header, 48, value); }

    /// <summary>
    /// Each group array is eight words: draw groups span bytes 60–91, display groups 92–123 and
    /// backread groups 124–155, all within the 160-byte header NewEnemy makes.
    /// </summary>
    public uint[] DrawGroups { get => Groups(60); set => Groups(60, value); }
    public uint[] DisplayGroups { get => Groups(92); set => Groups(92, value); }
    public uint[] BackreadGroups { get => Groups(124); set => Groups(124, value); }

    // The id held in the first word of the part's entity block.
    public int EntityId { get => BlockBytes.I32(Entity, 0); set => BlockBytes.I32(Entity, 0, value); }

    // A new enemy part, with blocks of 160 + 16 + 64 + 32 bytes.
    public static MsbPart NewEnemy(string name, int modelIndex, bool dummy, Vector3 position)
    {
        // Rotation and instance id stay zero; only type, model, position and a unit scale are set.
        byte[] header = new byte[0xA0];
        // MsbEnemyBlock accepts only these two types.
        BlockBytes.I32(header, 4, dummy ? MsbPartType.DummyEnemy : MsbPartType.Enemy);
        BlockBytes.I32(header, 12, modelIndex);
        BlockBytes.Vec3(header, 24, position);
        BlockBytes.Vec3(header, 48, Vector3.One);
        // The entity id is -1; the rest of the entity block stays zero.
        byte[] entity = new byte[0x10];
        BlockBytes.I32(entity, 0, -1);
        // These -1 writes cover, in order, UnkT18, CollisionPartIndex, UnkT20, the eight
        // movement-region slots at bytes 40–55, InitAnimId and DamageAnimId, as laid out in
        // MsbEnemyBlock.
        byte[] type = new byte[0x40];
        BlockBytes.I32(type, 24, -1);
        BlockBytes.I32(type, 28, -1);
        BlockBytes.I16(type, 32, -1);
        for (int i = 0; i < 8; i++) BlockBytes.I16(type, 40 + 2 * i, -1);
        BlockBytes.I32(type, 56, -1);
        BlockBytes.I32(type, 60, -1);
        // Comment and sib path are empty strings, gparam is 32 zero bytes, and there is no extra
        // block.
        return new MsbPart("", name, "", header, entity, type, new byte[0x20], null);
    }

    /// <summary>
    /// Header and Entity are cloned without a null check, while the other three blocks may be null
    /// and stay null in the copy.
    /// </summary>
    public MsbPart Clone() => new(
        Comment, Name, SibPath, (byte[])Header.Clone(), (byte[])Entity.Clone(),
        (byte[])TypeBlock?.Clone(), (byte[])Gparam?.Clone(), (byte[])Extra?.Clone());

    /// <summary>
    /// Reads eight consecutive unsigned words starting at offset o, e.g. o = 92 reads bytes 92, 96,
    /// … 120.
    /// </summary>
    private uint[] Groups(int o)
        => [.. Enumerable.Range(0, 8).Select(i => BlockBytes.U32(Header, o + 4 * i))];

    /// <summary>
    /// Anything but exactly eight words is rejected before any byte is written, so a bad array
    /// leaves the header unchanged.
    /// </summary>
    private void Groups(int o, uint[] v)
    {
        if (v.Length != 8) throw new ArgumentException("MSBB: group arrays hold 8 words");
        for (int i = 0; i < 8; i++) BlockBytes.U32(Header, o + 4 * i, v[i]);
    }
}

// The enemy part block.
public readonly struct MsbEnemyBlock
{
    private readonly byte[] b;
    public MsbEnemyBlock(MsbPart part)
    {
        // && binds tighter than ||, so this throws when the type is neither enemy kind, or when
        // the type block is null or not 64 bytes long.
        if (part.Type != MsbPartType.Enemy && part.Type != MsbPartType.DummyEnemy || part.TypeBlock?.Length != 64)
            throw new InvalidOperationException($"MSBB: part {part.Name} is not an enemy");
        b = part.TypeBlock;
    }
    public int ThinkParamId { get => BlockBytes.I32(b, 8); set => BlockBytes.I32(b, 8, value); }
    public int NpcParamId { get => BlockBytes.I32(b, 12); set => BlockBytes.I32(b, 12, value); }
    public int TalkId { get => BlockBytes.I32(b, 16); set => BlockBytes.I32(b, 16, value); }
    public int CharaInitId { get => BlockBytes.I32(b, 20); set => BlockBytes.I32(b, 20, value); }
    public int UnkT18 { get => BlockBytes.I32(b, 24); set => BlockBytes.I32(b, 24, value); }
    public int CollisionPartIndex { get => BlockBytes.I32(b, 28); set => BlockBytes.I32(b, 28, value); }
    public short UnkT20 { get => BlockBytes.I16(b, 32); set => BlockBytes.I16(b, 32, value); }
    /// <summary>
    /// Nothing here limits i; slots 0–7 map to bytes 40–55, e.g. slot 3 is at 46.
    /// </summary>
    public short MovementRegion(int i) => BlockBytes.I16(b, 40 + 2 * i);
    public void MovementRegion(int i, short v) => BlockBytes.I16(b, 40 + 2 * i, v);
    public int InitAnimId { get => BlockBytes.I32(b, 56); set => BlockBytes.I32(b, 56, value); }
    public int DamageAnimId { get => BlockBytes.I32(b, 60); set => BlockBytes.I32(b, 60, value); }
}

// A treasure event's fields, which the generic format carries inside an opaque block: the linked
// part, the item-lot slots, and the two booleans.
public readonly struct MsbTreasureBlock
{
    private readonly byte[] b;
    public MsbTreasureBlock(MsbEvent e)
    {
        if (e.Type != MsbEventType.Treasure) throw new InvalidOperationException($"MSBB: event {e.Name} is not a treasure");
        // Only the event type is checked here, not the block's length, which must reach byte 65
        // for the flags below.
        b = e.TypeBlock;
    }
    public int TreasurePartIndex { get => BlockBytes.I32(b, 8); set => BlockBytes.I32(b, 8, value); }
    /// <summary>
    /// Slots are one-based: slot 1 is at byte 16, slot 2 at 20, and slot 0 would read byte 12.
    /// </summary>
    public int ItemLot(int slot) => BlockBytes.I32(b, 16 + 4 * (slot - 1));
    public void ItemLot(int slot, int value) => BlockBytes.I32(b, 16 + 4 * (slot - 1), value);
    public bool InChest { get => b[64] != 0; set => b[64] = (byte)(value ? 1 : 0); }
    public bool StartDisabled { get => b[65] != 0; set => b[65] = (byte)(value ? 1 : 0); }
}

// An SFX event's fields, in its opaque block.
public readonly struct MsbSfxBlock
{
    private readonly byte[] b;
    public MsbSfxBlock(MsbEvent e)
    {
        if (e.Type != MsbEventType.Sfx) throw new InvalidOperationException($"MSBB: event {e.Name} is not an SFX event");
        b = e.TypeBlock;
    }
    /// <summary>
    /// The effect id is the first word, with the start-disabled flag in the byte right after it.
    /// </summary>
    public int EffectId { get => BlockBytes.I32(b, 0); set => BlockBytes.I32(b, 0, value); }
    public bool StartDisabled { get => b[4] != 0; set => b[4] = (byte)(value ? 1 : 0); }
}

// A generator event's fields: its spawn regions and spawn parts, in its opaque block.
public readonly struct MsbGeneratorBlock
{
    private readonly byte[] b;
    /// <summary>
    /// Eight region words fill bytes 48–79, and 32 part words fill bytes 80–207.
    /// </summary>
    public const int RegionSlots = 8, PartSlots = 32;
    public MsbGeneratorBlock(MsbEvent e)
    {
        if (e.Type != MsbEventType.Generator) throw new InvalidOperationException($"MSBB: event {e.Name} is not a generator");
        b = e.TypeBlock;
    }
    /// <summary>
    /// i is not checked against RegionSlots; i = 8 would read the first spawn part at byte 80.
    /// </summary>
    public int SpawnRegion(int i) => BlockBytes.I32(b, 48 + 4 * i);
    public void SpawnRegion(int i, int v) => BlockBytes.I32(b, 48 + 4 * i, v);
    public int SpawnPart(int i) => BlockBytes.I32(b, 80 + 4 * i);
    public void SpawnPart(int i, int v) => BlockBytes.I32(b, 80 + 4 * i, v);
    // A copy of the block's bytes before the spawn regions.
    public byte[] Settings => b[..48];
}

// An object part's fields.
public readonly struct MsbObjectBlock
{
    private readonly byte[] b;
    public MsbObjectBlock(MsbPart part)
    {
        // As with enemies, this throws unless the type is an object kind and the type block is
        // exactly 32 bytes.
        if (part.Type != MsbPartType.Object && part.Type != MsbPartType.DummyObject || part.TypeBlock?.Length != 32)
            throw new InvalidOperationException($"MSBB: part {part.Name} is not an object");
        b = part.TypeBlock;
    }
    public int CollisionPartIndex { get => BlockBytes.I32(b, 8); set => BlockBytes.I32(b, 8, value); }
    public byte BreakTerm { get => b[12]; set => b[12] = value; }
    /// <summary>
    /// Read-only: the object block has no setter for animation ids, so they change only by editing
    /// TypeBlock directly.
    /// </summary>
    public short AnimId(int i) => BlockBytes.I16(b, 16 + 2 * i);
}
