/*
 * Builds test fixtures with the library's own types: a fresh temporary folder per call, and parts,
 * regions and events with zeroed blocks of a chosen size. It also builds the small map that the
 * other tests address by index. The map adds models, parts, regions, then events, so the index
 * references given to the events already point at their final targets.
 */
using System.Numerics;

namespace BBFormats.Tests;

/// <summary>Maps and folders the tests build for themselves with the library's writers.</summary>
internal static class Sample
{
    public static string Folder()
    {
        // A GUID name gives each call its own folder, so tests never share files.
        string folder = Path.Combine(Path.GetTempPath(), "bbformats-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static MsbPart Part(string name, int type, int model, int typeBlockSize)
    {
        var header = new byte[160];
        // The part type goes at offset 4 and the model index at 12 of the 160-byte header.
        BlockBytes.I32(header, 4, type);
        BlockBytes.I32(header, 12, model);
        return new MsbPart("", name, "", header, new byte[16], new byte[typeBlockSize], new byte[32], null!);
    }

    public static MsbRegion Region(string name, int shape, int shapeSize, Vector3 position, int entityId)
    {
        var region = new MsbRegion(name, new byte[32], [1, 2, 3, 4], [5, 6, 7, 8], new byte[shapeSize], new byte[4]);
        // The shape code goes at offset 0 of the region header.
        BlockBytes.I32(region.Header, 0, shape);
        region.Position = position;
        region.EntityId = entityId;
        return region;
    }

    public static MsbEvent Event(string name, int type, int size, int part, int region, int entityId)
    {
        var e = new MsbEvent(name, 1, type, new byte[16], new byte[size]);
        (e.PartIndex, e.RegionIndex, e.EntityId) = (part, region, entityId);
        return e;
    }

    /// <summary>
    /// Parts m0 (map piece), c1000_0 (enemy), h0 and h1 (collisions), cc (connect collision to h1);
    /// regions r0 (point) and r1 (box); a treasure on the enemy and a generator spawning it in r1.
    /// </summary>
    public static Msbb Map()
    {
        var map = new Msbb();
        // Model indexes follow the order of addition: m0 is 0, c1000 is 1 and h0 is 2, and parts
        // below refer to them by those numbers.
        map.AddModel(new MsbModel(0, "m0", "sib\\m0"));
        map.AddModel(new MsbModel(2, "c1000", ""));
        map.AddModel(new MsbModel(5, "h0", "sib\\h0"));
        var piece = Part("m0", MsbPartType.MapPiece, 0, 8);
        piece.Extra = new byte[80];
        // A marker byte that the round-trip test looks for.
        piece.Extra[7] = 7;
        piece.EntityId = -1;
        map.AddPart(piece);
        var enemy = MsbPart.NewEnemy("c1000_0", 1, false, new Vector3(4, 5, 6));
        enemy.EntityId = 1000;
        // The block object is discarded; only its writes into the enemy's bytes matter.
        _ = new MsbEnemyBlock(enemy) { NpcParamId = 10, ThinkParamId = 20, CharaInitId = 30 };
        map.AddPart(enemy);
        map.AddPart(Part("h0", MsbPartType.Collision, 2, 24));
        map.AddPart(Part("h1", MsbPartType.Collision, 2, 24));
        var connect = Part("cc", MsbPartType.ConnectCollision, 2, 16);
        // The value 1 makes cc refer to h1.
        BlockBytes.I32(connect.TypeBlock, 0, 1);
        map.AddPart(connect);
        map.AddRegion(Region("r0", MsbRegion.Point, 0, new Vector3(1, 2, 3), 5000));
        map.AddRegion(Region("r1", MsbRegion.Box, 12, new Vector3(7, 8, 9), -1));
        // The treasure names part 1 (the enemy), region 0 and entity 2000, and its block names the
        // enemy again.
        var treasure = Event("chest", MsbEventType.Treasure, 80, 1, 0, 2000);
        _ = new MsbTreasureBlock(treasure) { TreasurePartIndex = 1, InChest = true };
        map.AddEvent(treasure);
        var generator = Event("gen", MsbEventType.Generator, 256, -1, -1, 3000);
        var spawns = new MsbGeneratorBlock(generator);
        // Every spawn slot is cleared to -1 first, so only slot 0 below refers to anything.
        for (int i = 0; i < MsbGeneratorBlock.RegionSlots; i++) spawns.SpawnRegion(i, -1);
        for (int i = 0; i < MsbGeneratorBlock.PartSlots; i++) spawns.SpawnPart(i, -1);
        spawns.SpawnRegion(0, 1);
        spawns.SpawnPart(0, 1);
        map.AddEvent(generator);
        return map;
    }
}
