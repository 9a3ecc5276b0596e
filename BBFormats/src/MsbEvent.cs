using System.IO;

namespace BBFormats;

/// <summary>
/// An event: a name, a uint32 event ID, and two opaque blocks. The
/// common block begins with the entity-reference triple, exposed as
/// named fields over those bytes and mutable in place.
/// </summary>
public sealed class MsbEvent
{
    public string Name { get; set; }
    public uint EventId { get; set; }
    public int Type { get; set; }
    public byte[] Common { get; set; }
    public byte[] TypeBlock { get; set; }
    public uint Reserved14 { get; set; } // reserved field at struct +0x14
    /// <summary>An opaque type's entire entry body, byte for byte.</summary>
    public byte[] Opaque { get; set; }

    public MsbEvent(string name, uint eventId, int type, byte[] common, byte[] typeBlock)
    {
        Name = name;
        EventId = eventId;
        Type = type;
        Common = common;
        TypeBlock = typeBlock;
    }

    /// <summary>
    /// These accessors read and write the entity triple directly in the stored bytes, so changes
    /// reach the next write without copying.
    /// </summary>
    public int PartIndex { get => BlockBytes.I32(CommonBytes, CommonAt); set => BlockBytes.I32(CommonBytes, CommonAt, value); }
    public int RegionIndex { get => BlockBytes.I32(CommonBytes, CommonAt + 4); set => BlockBytes.I32(CommonBytes, CommonAt + 4, value); }
    public int EntityId { get => BlockBytes.I32(CommonBytes, CommonAt + 8); set => BlockBytes.I32(CommonBytes, CommonAt + 8, value); }

    /// <summary>
    /// Opaque-type events carry their whole entry, so the triple is found inside it instead of in
    /// Common.
    /// </summary>
    internal byte[] CommonBytes => Opaque ?? Common;

    internal int CommonAt => Opaque == null ? 0 : OpaqueCommonOffset(Opaque, Name);

    /// <summary>
    /// The offset must be positive and leave at least 16 bytes of common block; entries shorter
    /// than 32 bytes fail the check.
    /// </summary>
    internal static int OpaqueCommonOffset(byte[] entry, string name)
    {
        // The common block's offset is stored at byte 24 of the entry and must lie within it.
        long commonOffset = entry.Length >= 32
            ? System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(entry.AsSpan(24)) : 0;
        if (commonOffset <= 0 || commonOffset + 16 > entry.Length) throw new InvalidDataException("MSBB: opaque event " + name + " has no common block");
        return checked((int)commonOffset);
    }

    /// <summary>
    /// Arrays are cloned so edits through the in-place properties never affect the original.
    /// </summary>
    public MsbEvent Clone() => new(Name, EventId, Type, (byte[])Common.Clone(), (byte[])TypeBlock.Clone())
    { Reserved14 = Reserved14, Opaque = (byte[])Opaque?.Clone() };
}
