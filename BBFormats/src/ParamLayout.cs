using System.Buffers.Binary;
using System.Text.RegularExpressions;

namespace BBFormats;

/// <summary>One resolved cell: where it lives in the row and how to read it.</summary>
public sealed record ParamCell(string Name, string StorageType, int Offset, int Size, int? BitOffset, int? Bits);

/// <summary>A PARAM laid out by its paramdef: the names, offsets and widths of every cell of a row.</summary>
public sealed class ParamLayout
{
	private readonly Dictionary<string, ParamCell?> byName = new(StringComparer.Ordinal);

	/// <summary>Derives the row layout from the paramdef's fields.
	///
	/// A field named <c>Name:Bits</c> is a bitfield; consecutive bitfields of one byte width share a cell while their bits
	/// fit in it.</summary>
	public ParamLayout(Paramdef def)
	{
		var cells = new List<ParamCell>();
		int offset = 0;
		(int start, int bytes, int bits)? packed = null;
		foreach (var field in def.Fields)
		{
			var match = Bitfield.Match(field.InternalName);
			if (match.Success)
			{
				int width = int.Parse(match.Groups[2].Value);
				if (packed is (var start, var bytes, var used) && bytes == field.ByteCount && used + width <= 8 * bytes)
				{
					cells.Add(new ParamCell(match.Groups[1].Value, field.StorageType, start, bytes, used, width));
					packed = (start, bytes, used + width);
				}
				else
				{
					cells.Add(new ParamCell(match.Groups[1].Value, field.StorageType, offset, field.ByteCount, 0, width));
					packed = (offset, field.ByteCount, width);
					offset += field.ByteCount;
				}
			}
			else
			{
				packed = null;
				cells.Add(new ParamCell(BareName(field.InternalName), field.StorageType, offset, field.ByteCount, null, null));
				offset += field.ByteCount;
			}
		}
		Cells = cells;
		RowSize = offset;
		foreach (var cell in cells) byName[cell.Name] = byName.ContainsKey(cell.Name) ? null : cell;
	}

	private static readonly Regex Bitfield = new(@"^\s*(.*?)\s*:\s*(\d+)\s*$", RegexOptions.CultureInvariant);
	private static readonly Regex ArraySuffix = new(@"\[\d+\]$", RegexOptions.CultureInvariant);

	/// <summary>A cell's name without its array suffix: the paramdef gives every member of an array cell the same name with
	/// [0], [1], ... appended, but row accessors take the one name.</summary>
	private static string BareName(string internalName) => ArraySuffix.Replace(internalName.Trim(), "");

	public IReadOnlyList<ParamCell> Cells { get; }
	public int RowSize { get; }

	/// <summary>The cell with this name; throws when its name is declared more than once.</summary>
	public ParamCell Cell(string name) =>
		byName.TryGetValue(name, out var cell)
			? cell ?? throw new InvalidDataException($"PARAM: field '{name}' is ambiguous (declared more than once)")
			: throw new KeyNotFoundException($"PARAM: no field named '{name}'");

	public bool HasCell(string name) => byName.TryGetValue(name, out var cell) && cell != null;

	/// <summary>A cell's value with its storage type's width and signedness; bitfields come back masked.</summary>
	public object Get(ParamRow row, string name) => Get(row, Cell(name));
	public object Get(ParamRow row, ParamCell c)
	{
		var span = row.Data.AsSpan(c.Offset, c.Size);
		if (c.BitOffset is int bits)
		{
			ulong value = 0;
			for (int i = c.Size - 1; i >= 0; i--) value = value << 8 | span[i];
			return (uint)((value >> bits) & ((1UL << c.Bits!.Value) - 1));
		}
		return c.StorageType switch
		{
			"s8" => (sbyte)span[0],
			"u8" => span[0],
			"s16" => BinaryPrimitives.ReadInt16LittleEndian(span),
			"u16" => BinaryPrimitives.ReadUInt16LittleEndian(span),
			"s32" => BinaryPrimitives.ReadInt32LittleEndian(span),
			"u32" => BinaryPrimitives.ReadUInt32LittleEndian(span),
			"f32" => BinaryPrimitives.ReadSingleLittleEndian(span),
			_ => span.ToArray(), // fixed_string and anything unknown: the raw cell bytes
		};
	}

	/// <summary>Sets a cell; a value too wide for a bitfield throws.</summary>
	public void Set(ParamRow row, string name, object value) => Set(row, Cell(name), value);
	public void Set(ParamRow row, ParamCell c, object value)
	{
		var span = row.Data.AsSpan(c.Offset, c.Size);
		if (c.BitOffset is int bits)
		{
			ulong v = Convert.ToUInt64(value), mask = (1UL << c.Bits!.Value) - 1;
			if (v > mask) throw new ArgumentOutOfRangeException(nameof(value), $"{c.Name} holds {c.Bits} bits");
			ulong cell = 0;
			for (int i = c.Size - 1; i >= 0; i--) cell = cell << 8 | span[i];
			cell = cell & ~(mask << bits) | v << bits;
			for (int i = 0; i < c.Size; i++) { span[i] = (byte)cell; cell >>= 8; }
			return;
		}
		switch (c.StorageType)
		{
			case "s8": span[0] = unchecked((byte)Convert.ToSByte(value)); break;
			case "u8": span[0] = Convert.ToByte(value); break;
			case "s16": BinaryPrimitives.WriteInt16LittleEndian(span, Convert.ToInt16(value)); break;
			case "u16": BinaryPrimitives.WriteUInt16LittleEndian(span, Convert.ToUInt16(value)); break;
			case "s32": BinaryPrimitives.WriteInt32LittleEndian(span, Convert.ToInt32(value)); break;
			case "u32": BinaryPrimitives.WriteUInt32LittleEndian(span, Convert.ToUInt32(value)); break;
			case "f32": BinaryPrimitives.WriteSingleLittleEndian(span, Convert.ToSingle(value)); break;
			default:
				byte[] bytes = (byte[])value;
				if (bytes.Length != c.Size) throw new ArgumentException($"{c.Name} is {c.Size} bytes");
				bytes.CopyTo(span);
				break;
		}
	}
}
