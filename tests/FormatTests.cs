/*
 * Tests the library's binary formats (DCX compression, BND4 binders, EMEVD event files, FMG text,
 * LuaInfo and LuaGnl). Each test builds an object in code, writes it, reads it back and demands
 * byte-identical output on a second write. Other tests corrupt or mis-build an input and expect an
 * InvalidDataException whose message names the fault.
 */
namespace BBFormats.Tests;

public class FormatTests
{
    /// <summary>
    /// 3000 bytes cycling 0 to 6, shared by the compression and binder tests as a payload larger
    /// than the tiny hand-made entries.
    /// </summary>
    private static readonly byte[] Body = [.. Enumerable.Range(0, 3000).Select(i => (byte)(i % 7))];

    [Theory]
    [InlineData(DcxTemplate.Common)]
    [InlineData(DcxTemplate.Alt)]
    public void Dcx_round_trip_reads_back_its_template(DcxTemplate template)
    {
        byte[] file = Dcx.Compress(Body, template);
        Assert.True(Dcx.IsDcx(file));
        // The out parameter reports which template the header carried, so the round trip must
        // preserve the template as well as the data.
        Assert.Equal(Body, Dcx.Decompress(file, out var read));
        Assert.Equal(template, read);
    }

    [Fact]
    public void Dcx_refuses_an_unknown_header_and_a_short_stream()
    {
        byte[] file = Dcx.Compress(Body);
        byte[] template = (byte[])file.Clone();
        // Overwriting this header byte leaves a header that matches no known template, and the
        // reader rejects it before decompressing.
        template[0x13] = 0x34;
        Assert.Contains("template", Assert.Throws<InvalidDataException>(() => Dcx.Decompress(template)).Message);
        byte[] layout = (byte[])file.Clone();
        // Flipping one bit here keeps the template recognisable but breaks the layout check, which
        // has its own message.
        layout[0x2C] ^= 1;
        Assert.Contains("layout", Assert.Throws<InvalidDataException>(() => Dcx.Decompress(layout)).Message);
        byte[] longer = (byte[])file.Clone();
        // After this byte is raised, decompression runs out of input and reports that the stream
        // ended.
        longer[0x1E] += 1;
        Assert.Contains("stream ended", Assert.Throws<InvalidDataException>(() => Dcx.Decompress(longer)).Message);
        // Dropping only the last byte is enough to be refused.
        Assert.Throws<InvalidDataException>(() => Dcx.Decompress(file[..^1]));
    }

    /// <summary>
    /// Ids 1, 5, 9 are strictly ascending. The entries cover an ordinary file, an empty one and one
    /// in a subfolder with nonzero flags.
    /// </summary>
    private static Bnd4 Binder()
    {
        var bnd = new Bnd4();
        bnd.Files.Add(new Bnd4File(1, "N:\\data\\a.bin", [1, 2, 3]));
        bnd.Files.Add(new Bnd4File(5, "N:\\data\\empty.bin", []));
        bnd.Files.Add(new Bnd4File(9, "N:\\data\\sub\\b.bin", Body) { Flags = 0x2 });
        return bnd;
    }

    [Fact]
    public void Bnd4_round_trip_raw_and_dcx_finds_entries()
    {
        var bnd = Binder();
        byte[] raw = bnd.Write();
        var read = Bnd4.ReadFile(raw);
        // Writing a binder that was just read must reproduce the raw bytes exactly.
        Assert.Equal(raw, read.Write());
        Assert.Equal([1, 2, 3], read.Single("a.bin").Data);
        Assert.Equal((9, 0x2u), (read.Single("b.bin").Id, read.Single("b.bin").Flags));
        // The suffix match ignores case, since "EMPTY.BIN" finds empty.bin, and it returns the
        // empty entry rather than failing on it.
        Assert.Empty(read.SingleBySuffix("EMPTY.BIN").Data);
        // ".bin" ends all three names, so the match is ambiguous and throws rather than picking
        // one.
        Assert.Throws<InvalidDataException>(() => read.SingleBySuffix(".bin"));
        // Unlike the suffix match, Single does not find "b.bin" when it is asked for "B.bin".
        Assert.Throws<InvalidDataException>(() => read.Single("B.bin"));

        // The template set on the binder is the one WriteDcx uses and ReadFile reports back.
        bnd.DcxTemplate = DcxTemplate.Alt;
        var packed = Bnd4.ReadFile(bnd.WriteDcx());
        Assert.Equal(DcxTemplate.Alt, packed.DcxTemplate);
        Assert.Equal(Body, packed.SingleBySuffix("sub\\b.bin").Data);
    }

    [Fact]
    public void Bnd4_write_refuses_ids_not_strictly_ascending()
    {
        var bnd = Binder();
        // Ids become 1, 1, 9: a duplicate is refused.
        bnd.Files[1].Id = 1;
        Assert.Throws<InvalidDataException>(() => bnd.Write());
        // Ids become 1, 10, 9: a descending step is refused as well.
        bnd.Files[1].Id = 10;
        Assert.Throws<InvalidDataException>(() => bnd.Write());
    }

    private static Emevd Events()
    {
        var emevd = new Emevd { Strings = [0x41, 0, 0, 0] };
        var first = new EmevdEvent(0, EmevdRest.B40);
        first.Instructions.Add(new EmevdInstruction(2000, 0, [1, 0, 0, 0, 2, 0, 0, 0]));
        first.Instructions.Add(new EmevdInstruction(1000, 3));
        first.Instructions.Add(new EmevdInstruction(3, 1, [9, 9, 9, 9]));
        // Its first argument, 2, names the last of the three instructions; the refusal test adds
        // one naming 3, which is past the end.
        first.Parameters.Add(new EmevdParameter(2, 0, 4, 4));
        emevd.Events.Add(first);
        // The second event has no instructions or parameters, and it uses the other rest form and
        // an explicit ParameterlessOffset of 0.
        emevd.Events.Add(new EmevdEvent(12040, EmevdRest.W100) { ParameterlessOffset = 0 });
        emevd.LinkedFileOffsets.Add(0);
        return emevd;
    }

    [Fact]
    public void Emevd_round_trip_raw_and_dcx_keeps_the_form_it_was_read_in()
    {
        byte[] raw = Events().Write();
        var read = Emevd.Read(raw);
        Assert.Equal(raw, read.Write());
        Assert.Equal((EmevdRest.B40, 3, 1), (read.Events[0].Rest, read.Events[0].Instructions.Count, read.Events[0].Parameters.Count));
        Assert.Equal([9, 9, 9, 9], read.Events[0].Instructions[2].Args);
        Assert.Equal((0UL, EmevdRest.W100), (read.Events[1].ParameterlessOffset, read.Events[1].Rest));

        string folder = Sample.Folder(), plain = Path.Combine(folder, "e.emevd"), packed = Path.Combine(folder, "e.emevd.dcx");
        File.WriteAllBytes(plain, raw);
        File.WriteAllBytes(packed, Dcx.Compress(raw, DcxTemplate.Alt));
        // Reading from a path and writing back to it keeps the form: the plain file stays plain
        // and the .dcx file is recompressed with the same template.
        Emevd.Read(plain).Write(plain);
        Emevd.Read(packed).Write(packed);
        Assert.Equal(raw, File.ReadAllBytes(plain));
        Assert.Equal(raw, Dcx.Decompress(File.ReadAllBytes(packed), out var template));
        Assert.Equal(DcxTemplate.Alt, template);
    }

    [Fact]
    public void Emevd_write_refuses_misaligned_arguments_and_a_parameter_past_its_instructions()
    {
        var emevd = Events();
        emevd.Events[0].Parameters.Add(new EmevdParameter(3, 0, 0, 4));
        Assert.Contains("names instruction 3", Assert.Throws<InvalidDataException>(() => emevd.Write()).Message);
        emevd = Events();
        // Three argument bytes are not a multiple of 4, which the writer refuses.
        emevd.Events[0].Instructions[0].Args = [1, 2, 3];
        Assert.Contains("multiple of 4", Assert.Throws<InvalidDataException>(() => emevd.Write()).Message);
    }

    [Fact]
    public void Fmg_round_trip_keeps_null_apart_from_empty_in_two_groups()
    {
        // Ids 10, 11 and 12 run consecutively and 500 stands apart, giving the two groups counted
        // in the header. Entry 11 has no text, while entry 12 has empty text.
        var fmg = new Fmg { [10] = "ten", [11] = null, [12] = "", [500] = "five hundred" };
        byte[] file = fmg.Write();
        var read = Fmg.Read(file);
        Assert.Equal(2, BitConverter.ToInt32(file, 0x0C));
        Assert.Equal(file, read.Write());
        // Keys come back in ascending order.
        Assert.Equal([10, 11, 12, 500], read.Entries.Keys);
        Assert.Null(read[11]);
        Assert.Equal("", read[12]);
        Assert.Equal("five hundred", read[500]);
    }

    [Fact]
    public void Luainfo_and_luagnl_round_trip()
    {
        var info = new LuaInfo();
        info.Goals.Add(new LuaGoal(100, "Walk", true, false));
        info.Goals.Add(new LuaGoal(200, "Attack", false, true, "Attack_Interrupt"));
        var read = LuaInfo.Read(info.Write());
        Assert.Equal(info.Goals, read.Goals);
        // The written LuaInfo is padded to a multiple of 16 bytes.
        Assert.Equal(0, info.Write().Length % 16);

        var gnl = new LuaGnl();
        gnl.Globals.AddRange(["g_a", "g_bb", "g_ccc"]);
        Assert.Equal(gnl.Globals, LuaGnl.Read(gnl.Write()).Globals);
    }
}
