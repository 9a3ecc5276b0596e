namespace BBFormats;

/// <summary>One PARAM row: its id, its name, and the fixed-width data block.</summary>
public sealed class ParamRow
{
	public ParamRow(int id, string? name, byte[] data) { Id = id; Name = name; Data = data; }
	public int Id { get; set; }
	public string? Name { get; set; }
	public byte[] Data { get; set; }

	/// <summary>The layout this row's cells are served from; null until the PARAM is bound to a paramdef.</summary>
	public ParamLayout? Layout { get; internal set; }

	/// <summary>A copy at another id and name, so an added row opens every cell to read and edit.</summary>
	public ParamRow Clone(int id, string? name) => new(id, name, (byte[])Data.Clone()) { Layout = Layout };

	/// <summary>Reads or writes the named cell through the row's layout; unknown and ambiguous names throw.</summary>
	private ParamLayout Bound => Layout ?? throw new InvalidOperationException($"PARAM row {Id} is not bound to a paramdef");
	/// <summary>
	/// Both accessors throw InvalidOperationException while the row is unbound.
	/// </summary>
	public object this[string field]
	{
		get => Bound.Get(this, field);
		set => Bound.Set(this, field, value);
	}
	public bool Has(string field) => Bound.HasCell(field);

	/// <summary>Every declared cell with its current value.</summary>
	public IEnumerable<(string Name, object Value)> Values() => Bound.Cells.Select(c => (c.Name, Bound.Get(this, c)));
}

/// <summary>A Bloodborne PARAM table in its 64-bit layout: a fixed preamble, the row table, the row data and the row names,
/// with format byte 0x06 for shift-JIS names or 0x07 for UTF-16 names.</summary>
public sealed class Param
{
	/// <summary>The u16 at 0x06, kept as read.</summary>
	public ushort Header06 { get; set; }
	public ushort DataVersion { get; set; }
	public string ParamType { get; set; } = "";
	public bool UnicodeNames { get; set; } = true;
	/// <summary>The row stride in bytes; every row's Data is exactly this long.</summary>
	public int RowSize { get; set; }
	public List<ParamRow> Rows { get; } = [];
	public static Param Read(byte[] data)
	{
		var reader = new Reader(data, "PARAM");
		// Any other header shape is rejected before any offset in it is trusted; Write emits
		// exactly these values.
		if (reader.U16(0x04) != 0 || reader.U8(0x2c) != 0 || reader.U8(0x2d) != 4 || reader.U8(0x2f) != 0 || reader.U64(0x38) != 0)
			throw new InvalidDataException("PARAM: not the Bloodborne 64-bit layout");
		byte format = reader.U8(0x2e);
		if (format is not (0x06 or 0x07)) throw new InvalidDataException($"PARAM: unknown format byte 0x{format:X2}");
		int rowCount = reader.U16(0x0a);
		long rowDataOffset = (long)reader.U64(0x30);
		// Write stores the offset where row names begin here, so for a single row this bounds that
		// row's data.
		long declaredSize = reader.U32(0x00);
		// The fixed preamble is 0x40 and the 64-bit row table follows it at 0x40: a 24-byte {id, pad, data, name} entry apiece.
		if (rowDataOffset != 0x40 + 24L * rowCount) throw new InvalidDataException("PARAM: row data does not follow the row table");

		// Bit 0 of the format picks the name encoding: 0x07 is UTF-16, 0x06 shift-JIS. Entry 0's
		// data offset sits at 0x48 and entry 1's at 0x60, so rows at 0x88 and 0xA8 give a stride
		// of 0x20.
		var param = new Param { Header06 = reader.U16(0x06), DataVersion = reader.U16(0x08), ParamType = Text.FixedAscii(data, 0x0c, 32),
			UnicodeNames = (format & 1) != 0, RowSize = rowCount switch
			{
				0 => 0,
				// A single row runs up to the name data, whose offset the header's first field gives.
				1 => (int)(declaredSize - rowDataOffset),
				// Otherwise the stride between the first two rows' data offsets.
				_ => (int)((long)reader.U64(0x60) - (long)reader.U64(0x48)),
			} };
		for (int n = 0; n < rowCount; n++)
		{
			long entry = 0x40 + 24L * n;
			long rowOffset = (long)reader.U64(entry + 8);
			ulong nameOffset = reader.U64(entry + 16);
			// A zero name offset reads as a null name, and Write turns a null name back into zero.
			string? name = nameOffset == 0 ? null : param.UnicodeNames ? reader.Utf16((long)nameOffset).Text : reader.ShiftJis((long)nameOffset).Text;
			param.Rows.Add(new ParamRow(reader.I32(entry), name, reader.Slice(rowOffset, param.RowSize)));
		}
		return param;
	}

	/// <summary>Writes the fixed preamble, then the row table, the row data and the row names after it.
	///
	/// Row names are written in row order; a row without a name gets a zero offset. Every row must be exactly
	/// <see cref="RowSize"/> bytes.</summary>
	public byte[] Write()
	{
		// Every row is checked before anything is written, so a bad row leaves no partial output.
		foreach (var row in Rows)
			if (row.Data.Length != RowSize) throw new InvalidDataException($"PARAM {ParamType}: row {row.Id} is {row.Data.Length} bytes, expected {RowSize}");
		// For 3 rows of 0x20 bytes, row data starts at 0x40 + 72 = 0x88 and names at 0x88 + 0x60 =
		// 0xE8.
		long rowData = 0x40 + 24L * Rows.Count, stringData = rowData + (long)RowSize * Rows.Count;
		var names = new Writer();
		var table = new Writer();
		for (int n = 0; n < Rows.Count; n++)
		{
			var row = Rows[n];
			long nameOffset = 0;
			if (row.Name != null)
			{
				nameOffset = stringData + names.Position;
				if (UnicodeNames) names.Utf16(row.Name); else names.ShiftJis(row.Name);
			}
			// A 24-byte entry holds the id, four zero bytes, the data offset and the name offset;
			// Read's row table check depends on this size.
			table.I32(row.Id).U32(0).U64((ulong)rowData + (ulong)RowSize * (ulong)n).U64((ulong)nameOffset);
		}
		var result = new Writer();
		// The checked casts throw once names start beyond 4 GiB or there are more than 65535 rows.
		result.U32(checked((uint)stringData)).U16(0).U16(Header06).U16(DataVersion).U16(checked((ushort)Rows.Count));
		result.FixedAscii(ParamType, 32, "param type");
		// These four bytes, and the zero u64 after the row data offset, are the ones Read insists
		// on.
		result.U8(0).U8(0x04).U8((byte)(UnicodeNames ? 0x07 : 0x06)).U8(0);
		result.U64((ulong)rowData).U64(0);
		result.Bytes(table.ToArray());
		foreach (var row in Rows) result.Bytes(row.Data);
		result.Bytes(names.ToArray());
		return result.ToArray();
	}

	/// <summary>The one row with this id; ids appearing more than once throw.</summary>
	public ParamRow Row(int id)
	{
		ParamRow? found = null;
		foreach (var row in Rows)
		{
			if (row.Id != id) continue;
			// The scan continues past a match so duplicate ids are never silently resolved to the
			// first one.
			if (found != null) throw new InvalidDataException($"PARAM {ParamType}: id {id} appears more than once");
			found = row;
		}
		return found ?? throw new KeyNotFoundException($"PARAM {ParamType}: no row {id}");
	}
	public ParamRow? RowOrNull(int id)
	{
		// Only a missing id becomes null; duplicate ids still throw.
		try { return Row(id); } catch (KeyNotFoundException) { return null; }
	}

	/// <summary>Binds every row to the cells its paramdef declares; returns the layout so callers can define new rows with it.</summary>
	public ParamLayout? BoundLayout { get; private set; }

	public ParamLayout Bind(Paramdef def)
	{
		// The layout is validated before any row changes, so a failed Bind leaves the rows and
		// BoundLayout as they were.
		var layout = Layout(def);
		BoundLayout = layout;
		foreach (var row in Rows) row.Layout = layout;
		return layout;
	}

	/// <summary>Ties an added row to the table's layout so its cells read and edit like any other row's.</summary>
	public ParamRow BindRow(ParamRow row)
	{
		row.Layout = BoundLayout ?? throw new InvalidOperationException($"PARAM {ParamType} is not bound");
		return row;
	}

	public ParamLayout Layout(Paramdef def)
	{
		if (!string.Equals(def.ParamType, ParamType, StringComparison.Ordinal))
			throw new InvalidDataException($"PARAM type {ParamType} does not match paramdef {def.ParamType}");
		if (def.DataVersion != DataVersion)
			throw new InvalidDataException($"PARAM {ParamType}: data version {DataVersion} != paramdef {def.DataVersion}");
		var layout = new ParamLayout(def);
		// An empty table reads with RowSize 0, so the row size can only be checked when rows
		// exist.
		if (Rows.Count > 0 && layout.RowSize != RowSize)
			throw new InvalidDataException($"PARAM {ParamType}: paramdef row size {layout.RowSize} != file row size {RowSize}");
		return layout;
	}
}

/// <summary>A PARAM together with the layout from its paramdef and the bundle file it was read from.</summary>
public sealed class ParamTable
{
	public Param Param { get; }
	public ParamLayout Layout { get; }
	/// <summary>The bundle file the table was read from; null for a table built from a Param directly.</summary>
	public Bnd4File? File { get; }

	public ParamTable(Param param, Paramdef def, Bnd4File? file = null)
	{
		Param = param;
		// This validates the paramdef but leaves the rows' own Layout untouched; the indexer below
		// works on unbound rows too.
		Layout = param.Layout(def);
		File = file;
	}

	/// <summary>The PARAM with this name suffix out of a game bundle, with its matching paramdef.</summary>
	public static ParamTable Open(Bnd4 game, Bnd4 defs, string suffix)
	{
		var file = game.SingleBySuffix(suffix);
		var param = Param.Read(file.Data);
		return new ParamTable(param, Paramdef.FindFor(defs, param), file);
	}

	public List<ParamRow> Rows => Param.Rows;
	public ParamRow Row(int id) => Param.Row(id);
	public ParamRow? RowOrNull(int id) => Param.RowOrNull(id);

	/// <summary>Whether the paramdef declares this cell, so an app can offer or tolerate a column rather than assume it.</summary>
	public bool Has(string field) => Layout.HasCell(field);
	public object this[ParamRow row, string field]
	{
		get => Layout.Get(row, field);
		set => Layout.Set(row, field, value);
	}
	/// <summary>
	/// Convert.ToInt32 rounds a fractional value to the nearest integer and throws
	/// OverflowException outside int range.
	/// </summary>
	public int Int(ParamRow row, string field) => Convert.ToInt32(Layout.Get(row, field));

	/// <summary>Writes the edited table back through the file it was read from.</summary>
	public void Save()
	{
		if (File == null) throw new InvalidOperationException("ParamTable was not opened from a bundle file");
		// Write checks row lengths first, so a wrong-sized row throws and File.Data keeps its old
		// bytes.
		File.Data = Param.Write();
	}
}
