/*
 * Reads and writes little-endian integers and float32 values at a byte offset in an array, with
 * each getter paired with a same-named setter overload that takes the value as a third argument.
 * Vec3 builds on F32 to handle three consecutive floats.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace BBFormats;

/// <summary>
/// Little-endian field access into the opaque block bytes, plus
/// float32 helpers.
/// </summary>
public static class BlockBytes
{
    /// <summary>
    /// AsSpan(o) starts the field at byte o, so the field occupies bytes o through o+3. An offset
    /// too close to the end throws instead of reading a partial value.
    /// </summary>
    public static int I32(byte[] b, int o) => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(o));
    public static void I32(byte[] b, int o, int v) => BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(o), v);
    public static short I16(byte[] b, int o) => BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(o));
    public static void I16(byte[] b, int o, short v) => BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(o), v);
    public static uint U32(byte[] b, int o) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(o));
    public static void U32(byte[] b, int o, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(o), v);
    public static float F32(byte[] b, int o) => BinaryPrimitives.ReadSingleLittleEndian(b.AsSpan(o));
    public static void F32(byte[] b, int o, float v) => BinaryPrimitives.WriteSingleLittleEndian(b.AsSpan(o), v);
    /// <summary>
    /// Components are packed X, Y, Z with 4-byte spacing, so the vector spans 12 bytes; for o = 4
    /// it reads bytes 4 through 15.
    /// </summary>
    public static Vector3 Vec3(byte[] b, int o) => new(F32(b, o), F32(b, o + 4), F32(b, o + 8));
    public static void Vec3(byte[] b, int o, Vector3 v) { F32(b, o, v.X); F32(b, o + 4, v.Y); F32(b, o + 8, v.Z); }
}
