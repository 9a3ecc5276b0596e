/*
 * Reads and writes Bloodborne format-201 paramdefs. The file is a 0x38-byte header, then one
 * 0xd0-byte record per field, then a block of variable-length description strings, and the total
 * is padded to a multiple of four. Read checks the fixed header values and decodes each record in
 * place. Write rebuilds the same layout, pointing each description at its place after the records.
 * FindFor parses every .paramdef in a bundle and keeps the one that fits a PARAM, using
 * ParamLayout to compare row sizes.
 */
namespace BBFormats;

/// <summary>One field from a Bloodborne <c>.paramdef</c> (format 201): the cell name, type, range and display metadata.</summary>
public sealed class ParamdefField
{
	public string DisplayName { get; set; } = "";
	public string StorageType { get; set; } = "s32";
	public string DisplayFormat { get; set; } = "%d";
	public float Default { get; set; }
	public float Minimum { get; set; }
	public float Maximum { get; set; }
	public float Step { get; set; } = 1f;
	public int EditFlags { get; set; }
	/// <summary>
	/// ParamLayout takes each cell's width and the next cell's offset from this, so a wrong value
	/// shifts every later cell.
	/// </summary>
	public int ByteCount { get; set; } = 4;
	public string? Description { get; set; }

	public string TypeName { get; set; } = "s32";

	/// <summary>
	/// Row accessors look cells up by this name. A "Name:Bits" form makes ParamLayout treat the
	/// field as a bitfield, and a trailing [n] is stripped.
	/// </summary>
	public string InternalName { get; set; } = "";
	public int SortId { get; set; }

	/// <summary>A scalar cell; "f32" gets the <c>%f</c> display format, every other type <c>%d</c>.</summary>
	public static ParamdefField Scalar(string storageType, string name) => new()
	{
		DisplayName = name,
		StorageType = storageType,
		TypeName = storageType,
		InternalName = name,
		DisplayFormat = storageType == "f32" ? "%f" : "%d",
		Maximum = 1e9f,
		ByteCount = storageType switch
		{
			"s8" or "u8" => 1,
			"s16" or "u16" => 2,
			"s32" or "u32" or "f32" => 4,
			_ => throw new ArgumentException($"not a scalar storage type: {storageType}"),
		},
	};
}

/// <summary>A Bloodborne <c>.paramdef</c> in format 201.</summary>
public sealed class Paramdef
{
	public ushort DataVersion { get; set; }

	public string ParamType { get; set; } = "";
	/// <summary>
	/// When true, display names and descriptions are UTF-16; when false, they are Shift-JIS. The
	/// header stores this as byte 0x2d.
	/// </summary>
	public bool UnicodeText { get; set; } = true;
	public List<ParamdefField> Fields { get; } = [];

	public static Paramdef Read(byte[] data)
	{
		var reader = new Reader(data, "PARAMDEF");
		// The u32 at offset 0 must equal the whole file length; Write pads its output so that this
		// holds.
		if (reader.U32(0x00) != data.Length) throw new InvalidDataException("PARAMDEF: size field disagrees with length");
		// These are the fixed values of the layout: 0xFF at 0x04, the 0xd0 record size at 0x0a,
		// 0xC9 at 0x2e, and records starting at 0x38.
		if (reader.U16(0x04) != 0xFF || reader.U16(0x0a) != 0xD0 || reader.U8(0x2c) != 0 || reader.U8(0x2e) != 0xC9
			|| reader.U8(0x2f) != 0 || reader.U64(0x30) != 0x38)
			throw new InvalidDataException("PARAMDEF: not the Bloodborne format-201 layout");

		var def = new Paramdef
		{
			DataVersion = reader.U16(0x06),
			ParamType = Text.FixedAscii(data, 0x0c, 32),
			UnicodeText = reader.U8(0x2d) == 1,
		};
		int fieldCount = reader.U16(0x08);
		for (int i = 0; i < fieldCount; i++)
		{
			// For example, field 2's record starts at 0x38 + 0xd0 * 2 = 0x1d8.
			long record = 0x38 + 0xd0L * i;
			// A zero offset means the field has no description, which Write mirrors for a null
			// Description.
			ulong descriptionOffset = reader.U64(record + 0x68);
			// The display name is a 0x40-byte slot cut at its first NUL character.
			def.Fields.Add(new ParamdefField
			{
				DisplayName = (def.UnicodeText ? System.Text.Encoding.Unicode.GetString(data, (int)record, 0x40) : Text.ShiftJis.GetString(data, (int)record, 0x40)).Split('\0')[0],
				StorageType = Text.FixedAscii(data, (int)record + 0x40, 8),
				DisplayFormat = Text.FixedAscii(data, (int)record + 0x48, 8),
				Default = BitConverter.Int32BitsToSingle(reader.I32(record + 0x50)),
				Minimum = BitConverter.Int32BitsToSingle(reader.I32(record + 0x54)),
				Maximum = BitConverter.Int32BitsToSingle(reader.I32(record + 0x58)),
				Step = BitConverter.Int32BitsToSingle(reader.I32(record + 0x5c)),
				EditFlags = reader.I32(record + 0x60),
				ByteCount = reader.I32(record + 0x64),
				Description = descriptionOffset == 0 ? null
					: def.UnicodeText ? reader.Utf16((long)descriptionOffset).Text : reader.ShiftJis((long)descriptionOffset).Text,
				TypeName = Text.FixedAscii(data, (int)record + 0x70, 32),
				InternalName = Text.FixedAscii(data, (int)record + 0x90, 32),
				SortId = reader.I32(record + 0xb0),
			});
		}
		return def;
	}

	/// <summary>The paramdef whose param type, version and -- when the table has rows -- row size all match, unless there is not exactly one.</summary>
	public static Paramdef FindFor(Bnd4 defs, Param param)
	{
		// Every paramdef in the bundle is parsed, so one that fails Read makes the whole search
		// throw.
		var matches = defs.Files.Where(f => f.Name.EndsWith(".paramdef", StringComparison.OrdinalIgnoreCase))
			.Select(f => Read(f.Data))
			.Where(d => d.ParamType == param.ParamType && d.DataVersion == param.DataVersion
				&& (param.Rows.Count == 0 || new ParamLayout(d).RowSize == param.RowSize)).ToList();
		// Zero matches and several matches both throw. The row-size test is skipped for empty
		// tables, whose RowSize Param.Read leaves at 0.
		if (matches.Count != 1)
			throw new InvalidDataException($"expected one matching PARAMDEF for {param.ParamType}, found {matches.Count}");
		return matches[0];
	}

	/// <summary>Writes a working paramdef. Variable-length strings are packed after the records.</summary>
	public byte[] Write()
	{
		// For example, three fields end their records at 0x38 + 3 * 0xd0 = 0x2a8, and the first
		// description is placed there.
		long recordsEnd = 0x38 + 0xd0L * Fields.Count;
		var strings = new Writer();
		var records = new Writer();
		foreach (var field in Fields)
		{
			byte[] name = (UnicodeText ? System.Text.Encoding.Unicode : Text.ShiftJis).GetBytes(field.DisplayName);
			if (name.Length > 0x40) throw new InvalidDataException($"PARAMDEF: display name of {field.InternalName} exceeds 64 bytes");
			// A name of exactly 64 bytes gets no terminator.
			records.Bytes(name).Zeros(0x40 - name.Length);
			records.FixedAscii(field.StorageType, 8, "storage type");
			records.FixedAscii(field.DisplayFormat, 8, "display format");
			records.I32(BitConverter.SingleToInt32Bits(field.Default));
			records.I32(BitConverter.SingleToInt32Bits(field.Minimum));
			records.I32(BitConverter.SingleToInt32Bits(field.Maximum));
			records.I32(BitConverter.SingleToInt32Bits(field.Step));
			records.I32(field.EditFlags);
			records.I32(field.ByteCount);
			if (field.Description == null) records.U64(0);
			else
			{
				// The offset is taken before the string is appended, so it points at the string's
				// own start.
				records.U64(checked((ulong)(recordsEnd + strings.Position)));
				if (UnicodeText) strings.Utf16(field.Description); else strings.ShiftJis(field.Description);
			}
			records.FixedAscii(field.TypeName, 32, "type name");
			records.FixedAscii(field.InternalName, 32, "internal name");
			records.I32(field.SortId);
			// The fields above fill 0xb4 bytes, and these 0x1c zeros bring each record to 0xd0.
			records.Zeros(0x1c);
		}
		long stringsEnd = recordsEnd + strings.Position;
		// Rounds up to four bytes; for example, a stringsEnd of 0x2b3 gives a size of 0x2b4.
		long size = (stringsEnd + 3) / 4 * 4;

		var file = new Writer();
		file.U32(checked((uint)size));
		file.U16(0xff).U16(DataVersion).U16(checked((ushort)Fields.Count)).U16(0xd0);
		file.FixedAscii(ParamType, 32, "param type");
		file.U8(0).U8(UnicodeText ? (byte)1 : (byte)0).U8(0xc9).U8(0);
		file.U64(0x38);
		file.Bytes(records.ToArray());
		file.Bytes(strings.ToArray());
		file.Zeros(size - stringsEnd);
		return file.ToArray();
	}
}
