/*
 * Tests PARAM tables and their PARAMDEF definitions. Both are round-tripped with UTF-16 and
 * Shift-JIS text and with one row and several. A ParamTable opened from a game bundle plus a
 * definitions bundle is edited, saved back and reopened after DCX packing. ParamLayout field
 * placement and bitfield packing are checked, as are the errors for an ambiguous or unknown field
 * name.
 */
namespace BBFormats.Tests;

public class ParamTests
{
    private static Paramdef Def(bool unicode = true)
    {
        // Layout worked through: hp takes bytes 0 to 3 and speed bytes 4 to 7. a:1 and b:3 share
        // byte 8, but c:5 no longer fits its remaining 4 bits and starts byte 9. The pads take 10
        // and 12, so a row is 14 bytes.
        var def = new Paramdef { ParamType = "NPC_PARAM_ST", DataVersion = 3, UnicodeText = unicode };
        def.Fields.Add(ParamdefField.Scalar("s32", "hp"));
        def.Fields.Add(ParamdefField.Scalar("f32", "speed"));
        def.Fields.Add(ParamdefField.Scalar("u8", "a:1"));
        def.Fields.Add(ParamdefField.Scalar("u8", "b:3"));
        def.Fields.Add(ParamdefField.Scalar("u8", "c:5"));
        def.Fields.Add(ParamdefField.Scalar("s16", "pad[0]"));
        def.Fields.Add(ParamdefField.Scalar("s16", "pad[1]"));
        // A Japanese description makes the round trip exercise both text encodings.
        def.Fields[0].Description = "体力";
        return def;
    }

    private static Param Table(bool unicode, int rows)
    {
        var param = new Param { ParamType = "NPC_PARAM_ST", DataVersion = 3, UnicodeNames = unicode, RowSize = 14 };
        for (int i = 0; i < rows; i++)
            param.Rows.Add(new ParamRow(100 + i, i == 1 ? null : $"敵 {i}", [.. Enumerable.Repeat((byte)i, 14)]));
        return param;
    }

    [Fact]
    public void Param_and_paramdef_round_trip_and_a_table_saves_into_its_bundle()
    {
        foreach (bool unicode in new[] { true, false })
        {
            byte[] def = Def(unicode).Write();
            var readDef = Paramdef.Read(def);
            Assert.Equal(def, readDef.Write());
            // b:3 is a u8 field, so it occupies one byte.
            Assert.Equal(("体力", "b:3", 1), (readDef.Fields[0].Description, readDef.Fields[3].InternalName, readDef.Fields[3].ByteCount));
        }
        var game = new Bnd4();
        game.Files.Add(new Bnd4File(0, "N:\\param\\NpcParam.param", Table(true, 3).Write()));
        var defs = new Bnd4();
        // A different definition is listed first, so Open has to choose by name rather than by
        // position.
        defs.Files.Add(new Bnd4File(0, "N:\\paramdef\\Other.paramdef", new Paramdef { ParamType = "OTHER_ST", DataVersion = 3 }.Write()));
        defs.Files.Add(new Bnd4File(1, "N:\\paramdef\\NpcParam.paramdef", Def().Write()));

        var table = ParamTable.Open(game, defs, "NpcParam.param");
        table[table.Row(101), "hp"] = 500;
        // Save writes the edited table back into the game bundle, which is then packed with DCX
        // and reopened.
        table.Save();
        game = Bnd4.ReadFile(game.WriteDcx());
        table = ParamTable.Open(game, defs, "NpcParam.param");
        Assert.Equal(500, table.Int(table.Row(101), "hp"));
        // Row 102's bytes are all 2, so its little-endian s32 hp reads 0x02020202.
        Assert.Equal(0x02020202, table.Int(table.Row(102), "hp"));
    }

    [Fact]
    public void Param_names_read_back_in_shift_jis_and_utf16_with_one_row_and_several()
    {
        foreach (bool unicode in new[] { true, false })
            foreach (int rows in new[] { 1, 3 })
            {
                var param = Table(unicode, rows);
                byte[] file = param.Write();
                var read = Param.Read(file);
                Assert.Equal((unicode, 14), (read.UnicodeNames, read.RowSize));
                Assert.Equal(param.Rows.Select(r => (r.Id, r.Name)), read.Rows.Select(r => (r.Id, r.Name)));
                Assert.Equal(param.Rows[^1].Data, read.Rows[^1].Data);
                Assert.Equal(file, read.Write());
            }
    }

    [Fact]
    public void Bitfields_share_a_cell_and_refuse_a_value_too_wide()
    {
        var layout = new ParamLayout(Def());
        Assert.Equal(14, layout.RowSize);
        Assert.Equal((8, 8, 1), (layout.Cell("a").Offset, layout.Cell("b").Offset, layout.Cell("b").BitOffset!.Value));
        Assert.Equal(9, layout.Cell("c").Offset);
        var row = new ParamRow(1, null, new byte[14]);
        layout.Set(row, "a", 1);
        layout.Set(row, "b", 5);
        layout.Set(row, "c", 31);
        // a=1 sits in bit 0 and b=5 is shifted past it: 1 | 5<<1 = 11.
        Assert.Equal((byte)(1 | 5 << 1), row.Data[8]);
        Assert.Equal((1u, 5u, 31u), ((uint)layout.Get(row, "a"), (uint)layout.Get(row, "b"), (uint)layout.Get(row, "c")));
        // 8 needs four bits but b has three; the failed set leaves the old 5 in place.
        Assert.Throws<ArgumentOutOfRangeException>(() => layout.Set(row, "b", 8));
        Assert.Equal(5u, layout.Get(row, "b"));
    }

    [Fact]
    public void An_ambiguous_or_unknown_field_throws()
    {
        var layout = new ParamLayout(Def());
        var row = new ParamRow(1, null, new byte[14]);
        // "pad" matches both pad[0] and pad[1], which is ambiguous rather than missing.
        Assert.Throws<InvalidDataException>(() => layout.Get(row, "pad"));
        Assert.Throws<KeyNotFoundException>(() => layout.Get(row, "nope"));
        Assert.False(layout.HasCell("pad"));
        // A bare row has no layout to look "hp" up in.
        Assert.Throws<InvalidOperationException>(() => row["hp"]);
    }
}
