using System.IO;
using System.Numerics;

namespace BBFormats;

/// <summary>
/// A region: a name and its byte blocks. The header block begins with
/// the shape code (0 point, 1 circle, 2 sphere, 3 cylinder,
/// 5 box) followed by position and rotation floats,
/// which are exposed as named properties; the rest of the block and
/// the other blocks stay opaque.
/// </summary>
public sealed class MsbRegion
{
    public const int Point = 0, Circle = 1, Sphere = 2, Cylinder = 3, Box = 5;

    public string Name { get; set; }
    public byte[] Header { get; set; }
    public byte[] BlockA { get; set; }
    public byte[] BlockB { get; set; }
    public byte[] ShapeData { get; set; }
    public byte[] Trailing { get; set; }

    public MsbRegion(string name, byte[] header, byte[] blockA, byte[] blockB, byte[] shapeData, byte[] trailing)
    {
        Name = name;
        Header = header;
        BlockA = blockA;
        BlockB = blockB;
        ShapeData = shapeData;
        Trailing = trailing;
    }

    /// <summary>
    /// Shape is read-only here, since changing it would invalidate the ShapeData length.
    /// </summary>
    public int Shape => BlockBytes.I32(Header, 0);
    /// <summary>
    /// Position floats occupy header bytes 4 to 15, and rotation occupies bytes 16 to 27.
    /// </summary>
    public Vector3 Position { get => BlockBytes.Vec3(Header, 4); set => BlockBytes.Vec3(Header, 4, value); }
    public Vector3 Rotation { get => BlockBytes.Vec3(Header, 16); set => BlockBytes.Vec3(Header, 16, value); }

    // The trailing block begins with the region's entity ID.
    public int EntityId { get => BlockBytes.I32(Trailing, 0); set => BlockBytes.I32(Trailing, 0, value); }

    public MsbRegion Clone() => new(Name, (byte[])Header.Clone(), (byte[])BlockA.Clone(), (byte[])BlockB.Clone(),
        (byte[])ShapeData.Clone(), (byte[])Trailing.Clone());

    /// <summary>
    /// ShapeData byte length by shape; for example a box is three floats, 12 bytes, and 4 is not a
    /// known code, so it throws.
    /// </summary>
    internal static int ShapeSize(int shape) => shape switch
    {
        Point => 0,
        Circle => 4,
        Sphere => 4,
        Cylinder => 8,
        Box => 12,
        _ => throw new InvalidDataException($"MSBB: unknown region shape {shape}"),
    };
}
