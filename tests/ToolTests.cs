/*
 * Runs the MapTool entry point inside the test process on maps and event files built from the
 * fixtures. Standard output and error are captured together, and the tests check the exit code and
 * exact text. The cases cover listing, event printing, adding enemies in plain and DCX output,
 * copying an event file, and the exit codes for a failed lookup and for bad arguments.
 */
using System.Numerics;

namespace BBFormats.Tests;

public class ToolTests
{
    private static (int Code, string Output) Run(params string[] args)
    {
        var output = new StringWriter();
        // Both streams go into one writer and are restored in finally, so a throwing run does not
        // leave the console redirected.
        var (stdout, stderr) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(output);
        try
        {
            // The entry point of the tool's assembly is invoked with the argument array as its
            // single parameter.
            return ((int)typeof(MapAccess).Assembly.EntryPoint!.Invoke(null, [args])!, output.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    private static string MapFile(string folder, string name)
    {
        string path = Path.Combine(folder, name);
        MapAccess.Save(Sample.Map(), path);
        return path;
    }

    [Fact]
    public void List_prints_parts_regions_and_entity_ids()
    {
        var (code, output) = Run("list", MapFile(Sample.Folder(), "m.msb.dcx"));
        Assert.Equal(0, code);
        string[] lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Five part lines, two region lines and the entity-id line.
        Assert.Equal(8, lines.Length);
        Assert.StartsWith("part m0: MapPiece at 0 0 0", lines[0]);
        Assert.Contains("c1000_0: enemy at 4 5 6", lines[1]);
        Assert.Contains(new Archetype("c1000", 10, 20, 30).ToString(), lines[1]);
        Assert.StartsWith("part cc: ConnectCollision", lines[4]);
        Assert.StartsWith("region r1: Box at 7 8 9", lines[6]);
        // Parts give 1000, 0, 0, 0 (m0's -1 is absent), r0 gives 5000 (r1's -1 is absent) and the
        // events give 2000 and 3000.
        Assert.Equal("entity ids: 1000 0 0 0 5000 2000 3000", lines[7]);
    }

    [Fact]
    public void Events_prints_the_decoded_events_of_a_type()
    {
        string map = MapFile(Sample.Folder(), "m.msb");
        Assert.Equal((0, "chest: part c1000_0, region r0, entity 2000\n"), Run("events", map, "4"));
        // The generator's -1 part and region indexes print as empty labels.
        Assert.Equal((0, "gen: part , region , entity 3000\n"), Run("events", map, "5"));
    }

    [Fact]
    public void Add_enemy_saves_the_new_enemy_plain_and_dcx()
    {
        string folder = Sample.Folder(), plain = Path.Combine(folder, "out.msb"), packed = Path.Combine(folder, "out.msb.dcx");
        // r1 is only a region, so the enemy takes its position 7 8 9. c1000 already exists as
        // model 1, and the new enemy follows c1000_0 at part index 2.
        var (code, output) = Run("add-enemy", MapFile(folder, "m.msb.dcx"), plain, "c1000_1", "c1000", "r1");
        Assert.Equal(0, code);
        Assert.Contains("model c1000 found", output);
        var map = Msbb.Read(File.ReadAllBytes(plain));
        Assert.Equal(("c1000_1", new Vector3(7, 8, 9), 1), (map.Parts[2].Name, map.Parts[2].Position, map.Parts[2].ModelIndex));

        (code, output) = Run("add-enemy", plain, packed, "c2000_0", "c2000", "c1000_0");
        Assert.Equal(0, code);
        Assert.Contains("model c2000 added", output);
        byte[] file = File.ReadAllBytes(packed);
        Assert.True(Dcx.IsDcx(file));
        map = Msbb.ReadFile(file);
        Assert.Equal(("c2000_0", new Vector3(4, 5, 6), "c2000"), (map.Parts[3].Name, map.Parts[3].Position, map.ModelNameOf(map.Parts[3])));
        // After the model table grew, the collision at 4 still resolves to h0.
        Assert.Equal("h0", map.ModelName(map.Parts[4].ModelIndex));
    }

    [Fact]
    public void Copy_events_writes_the_copy_in_the_form_it_was_read()
    {
        string folder = Sample.Folder(), input = Path.Combine(folder, "e.emevd.dcx"), output = Path.Combine(folder, "copy.emevd.dcx");
        var emevd = new Emevd();
        emevd.Events.Add(new EmevdEvent(0));
        emevd.Events.Add(new EmevdEvent(100));
        emevd.Events[1].Instructions.Add(new EmevdInstruction(2000, 0, [1, 0, 0, 0]));
        File.WriteAllBytes(input, Dcx.Compress(emevd.Write(), DcxTemplate.Alt));

        Assert.Equal((0, "2 events\n"), Run("copy-events", input, output));
        // A DCX input with the Alt template must come out byte for byte identical.
        Assert.Equal(File.ReadAllBytes(input), File.ReadAllBytes(output));
    }

    [Fact]
    public void A_missing_anchor_exits_1_and_a_wrong_command_exits_2()
    {
        string folder = Sample.Folder(), map = MapFile(folder, "m.msb");
        var (code, output) = Run("add-enemy", map, Path.Combine(folder, "out.msb"), "x", "c1000", "nowhere");
        // The name matches no part and no region. The region lookup's error gives exit 1, and the
        // output file is never created.
        Assert.Equal((1, "missing or ambiguous anchor region nowhere\n"), (code, output));
        Assert.False(File.Exists(Path.Combine(folder, "out.msb")));
        Assert.Equal(2, Run("remove", map).Code);
        // "list" without a path matches no pattern.
        Assert.Equal(2, Run("list").Code);
        Assert.StartsWith("usage:", Run("events", map, "four").Output);
    }
}
