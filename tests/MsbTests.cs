/*
 * Tests the MSB map model against the fixture from Sample.Map. The tests cover byte-exact round
 * trips, plain and DCX, and edits made through the typed block views on parts and events. They
 * check that AddPart and RemovePart renumber index references, and that Write refuses out-of-range
 * references or a table out of type order. Events the reader keeps opaque must survive unchanged
 * while their part, region and entity values stay editable.
 */
using System.Numerics;
using System.Text;

namespace BBFormats.Tests;

public class MsbTests
{
    [Fact]
    public void Write_and_read_round_trip_byte_for_byte()
    {
        byte[] written = Sample.Map().Write();
        var map = Msbb.Read(written);

        Assert.Equal(written, map.Write());
        Assert.Equal(["m0", "c1000", "h0"], map.Models.Select(m => m.Name));
        Assert.Equal("sib\\h0", map.Models[2].SibPath);
        Assert.Equal(["m0", "c1000_0", "h0", "h1", "cc"], map.Parts.Select(p => p.Name));
        // The Extra bytes the fixture marks with a 7 must come through the round trip.
        Assert.Equal(7, map.Parts[0].Extra[7]);
        Assert.Equal(new Vector3(7, 8, 9), map.Regions[1].Position);
        Assert.Equal(MsbRegion.Box, map.Regions[1].Shape);
        Assert.Equal(5000, map.Regions[0].EntityId);
        Assert.Equal((1, 0, 2000), (map.Events[0].PartIndex, map.Events[0].RegionIndex, map.Events[0].EntityId));
        // Compressing with the Alt template, reading and writing again must give the same
        // compressed bytes.
        Assert.Equal(Dcx.Compress(written, DcxTemplate.Alt), Msbb.ReadFile(Dcx.Compress(written, DcxTemplate.Alt)).WriteDcx());
    }

    [Fact]
    public void Block_fields_survive_a_round_trip()
    {
        var map = Msbb.Read(Sample.Map().Write());
        var enemy = new MsbEnemyBlock(map.Parts[1]);
        var treasure = new MsbTreasureBlock(map.Events[0]);
        var generator = new MsbGeneratorBlock(map.Events[1]);
        // Each block view writes straight into the bytes of its part or event, so the edits below
        // show up after a write and reread.
        enemy.MovementRegion(7, 1);
        treasure.ItemLot(2, 4200);
        generator.SpawnPart(31, 4);
        map = Msbb.Read(map.Write());
        enemy = new MsbEnemyBlock(map.Parts[1]);
        treasure = new MsbTreasureBlock(map.Events[0]);
        generator = new MsbGeneratorBlock(map.Events[1]);

        // CollisionPartIndex reads -1 although the fixture never sets it.
        Assert.Equal((10, 20, 30, -1, (short)1), (enemy.NpcParamId, enemy.ThinkParamId, enemy.CharaInitId, enemy.CollisionPartIndex, enemy.MovementRegion(7)));
        Assert.Equal((new Vector3(4, 5, 6), Vector3.One), (map.Parts[1].Position, map.Parts[1].Scale));
        // Lot slot 1 was never written and reads 0.
        Assert.Equal((1, 0, 4200, true, false), (treasure.TreasurePartIndex, treasure.ItemLot(1), treasure.ItemLot(2), treasure.InChest, treasure.StartDisabled));
        // Slot 7 keeps the -1 the fixture filled in.
        Assert.Equal((1, 1, 4, -1), (generator.SpawnRegion(0), generator.SpawnPart(0), generator.SpawnPart(31), generator.SpawnRegion(7)));
        // A map piece has no enemy block and a generator event has no treasure block, so the views
        // refuse them.
        Assert.Throws<InvalidOperationException>(() => new MsbEnemyBlock(map.Parts[0]));
        Assert.Throws<InvalidOperationException>(() => new MsbTreasureBlock(map.Events[1]));
    }

    [Fact]
    public void AddPart_renumbers_every_reference_past_the_new_part()
    {
        var map = Sample.Map();
        // m1 is a map piece and lands right after m0 at index 1, because the table stays grouped
        // by type.
        Assert.Equal(1, map.AddPart(Sample.Part("m1", MsbPartType.MapPiece, 0, 8)));
        // The part list is now m0, m1, c1000_0, h0, h1, cc, so the new collision h2 goes in at 5,
        // after h1, and cc moves to 6.
        Assert.Equal(5, map.AddPart(Sample.Part("h2", MsbPartType.Collision, 2, 24)));

        // The treasure's part reference was 1 (c1000_0) and follows the enemy to 2.
        Assert.Equal(2, map.Events[0].PartIndex);
        Assert.Equal(2, new MsbTreasureBlock(map.Events[0]).TreasurePartIndex);
        // Spawn slot 0 moves from 1 to 2, while the -1 in slot 1 stays -1.
        Assert.Equal((2, -1), (new MsbGeneratorBlock(map.Events[1]).SpawnPart(0), new MsbGeneratorBlock(map.Events[1]).SpawnPart(1)));
        // The value stays 1 through both insertions, since neither new part comes before h1 among
        // the collisions, and it still resolves to h1 below.
        Assert.Equal(1, BlockBytes.I32(map.Parts[6].TypeBlock, 0));
        var connect = map.ResolveReferences().Single(x => x.Owner == map.Parts[6] && x.Target is MsbPart);
        Assert.Equal("h1", ((MsbPart)connect.Target!).Name);
        Assert.Equal(map.Write(), Msbb.Read(map.Write()).Write());
    }

    [Fact]
    public void RemovePart_refuses_a_referenced_part_and_renumbers_the_rest()
    {
        var map = Sample.Map();
        // Part 1 (the enemy) is referenced by both events and part 3 (h1) by cc, so neither can be
        // removed and nothing changes.
        Assert.Throws<InvalidOperationException>(() => map.RemovePart(1));
        Assert.Throws<InvalidOperationException>(() => map.RemovePart(3));
        Assert.Equal(5, map.Parts.Count);

        // h0 has no referrers. Removing it shifts h1 and cc down one place.
        map.RemovePart(2);
        Assert.Equal(["m0", "c1000_0", "h1", "cc"], map.Parts.Select(p => p.Name));
        // cc's value drops from 1 to 0 and still designates h1.
        Assert.Equal(0, BlockBytes.I32(map.Parts[3].TypeBlock, 0));
        // The enemy sits before the removed part, so the event's index stays 1.
        Assert.Equal(1, map.Events[0].PartIndex);
    }

    [Fact]
    public void Write_refuses_a_table_out_of_type_order_and_a_reference_past_its_table()
    {
        var map = Sample.Map();
        // There are only regions 0 and 1, so index 2 is past the table.
        map.Events[0].RegionIndex = 2;
        Assert.Contains("past 2", Assert.Throws<InvalidDataException>(() => map.Write()).Message);
        map.Events[0].RegionIndex = 0;
        // Five parts means 5 is one past the last valid index.
        new MsbGeneratorBlock(map.Events[1]).SpawnPart(0, 5);
        Assert.Throws<InvalidDataException>(() => map.Write());
        new MsbGeneratorBlock(map.Events[1]).SpawnPart(0, 1);
        // With only two collisions, h0 and h1, a value of 2 points past them.
        BlockBytes.I32(map.Parts[4].TypeBlock, 0, 2);
        Assert.Throws<InvalidDataException>(() => map.Write());
        BlockBytes.I32(map.Parts[4].TypeBlock, 0, 1);

        ((List<MsbPart>)map.Parts).Reverse();
        // Reversing puts the connect collision first, which breaks the type order the part table
        // must keep.
        Assert.Contains("part table", Assert.Throws<InvalidDataException>(() => map.Write()).Message);
    }

    [Fact]
    public void Opaque_events_keep_their_bytes_and_their_entity_triple_stays_editable()
    {
        byte[] file = Sample.Map().Write();
        int name = file.AsSpan().IndexOf(Encoding.Unicode.GetBytes("gen\0"));
        // Writes -1 into a header field at a fixed distance before the generator's UTF-16 name,
        // after which Read keeps that event as opaque bytes.
        BlockBytes.I32(file, name - 40 + 12, -1);
        var map = Msbb.Read(file);
        var opaque = map.Events[1];
        Assert.NotNull(opaque.Opaque);
        Assert.Equal(file, map.Write());

        opaque.PartIndex = 1;
        // Inserting m1 at index 1 must also renumber the opaque event's part index from 1 to 2.
        map.AddPart(Sample.Part("m1", MsbPartType.MapPiece, 0, 8));
        opaque.EntityId = 77;
        var back = Msbb.Read(map.Write()).Events[1];
        Assert.Equal((2, -1, 77), (back.PartIndex, back.RegionIndex, back.EntityId));
        Assert.Throws<InvalidOperationException>(() => map.AddEvent(back));
    }

    [Fact]
    public void Labels_number_repeats_and_empty_names()
    {
        // A repeated name gets {2}, {3} and so on, counted from its first occurrence. Empty names
        // are numbered from {1} even on their first occurrence.
        Assert.Equal(["a", "a {2}", " {1}", "b", " {2}", "a {3}"], Msbb.Labels(["a", "a", "", "b", "", "a"]));
    }
}
