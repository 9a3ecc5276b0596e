/*
 * Gives lookups over a map's parts, regions, events and models, resolving a label to the index of
 * its first exact match, or -1 when it is absent or null. The Require helpers turn a missing label
 * into an InvalidDataException through Need. EnsureModel reuses a model that matches both type and
 * name, or appends a new one. Save picks its output form from the file extension.
 */
using System;
using System.IO;
using System.Numerics;
using BBFormats;

static class MapAccess
{
    static void Need(bool value, string why)
    {
        if (!value)
        {
            throw new InvalidDataException(why);
        }
    }

    internal static bool IsEnemy(MsbPart part) => part.Type is MsbPartType.Enemy or MsbPartType.DummyEnemy;
    /// <summary>
    /// Enemy part types get their own names here; every other part type falls back to
    /// Msbb.PartKind.
    /// </summary>
    internal static string Kind(MsbPart part) => part.Type switch { MsbPartType.Enemy => "enemy", MsbPartType.DummyEnemy => "dummy_enemy", _ => Msbb.PartKind(part.Type) };
    internal static float[] Values(Vector3 value) => [value.X, value.Y, value.Z];
    /// <summary>
    /// A negative index means no reference and yields null; any other index is used on the list as
    /// given.
    /// </summary>
    internal static string Label(IReadOnlyList<string> labels, int index) => index < 0 ? null : labels[index];

    internal static int IndexOf(IReadOnlyList<string> labels, string label)
    {
        if (label is null)
        {
            return -1;
        }
        for (int i = 0; i < labels.Count; i++)
        {
            if (labels[i] == label)
            {
                return i;
            }
        }
        return -1;
    }

    internal static int PartIndex(Msbb map, string label) => IndexOf(map.PartLabels(), label);
    internal static int RegionIndex(Msbb map, string label) => IndexOf(map.RegionLabels(), label);
    internal static bool HasPart(Msbb map, string label) => PartIndex(map, label) >= 0;
    internal static bool HasRegion(Msbb map, string label) => RegionIndex(map, label) >= 0;
    internal static int RequirePart(Msbb map, string label, string role) { int index = PartIndex(map, label); Need(index >= 0, $"missing or ambiguous {role} Part {label}"); return index; }
    internal static int RequireRegion(Msbb map, string label, string role) { int index = RegionIndex(map, label); Need(index >= 0, $"missing or ambiguous {role} region {label}"); return index; }

    /// <summary>
    /// Events carrying Opaque data are skipped even when their type matches.
    /// </summary>
    internal static IEnumerable<MsbEvent> Events(Msbb map, int type) => map.Events.Where(e => e.Opaque is null && e.Type == type);
    internal static IEnumerable<int> AllEntityIds(Msbb map) =>
        map.Parts.Select(p => p.EntityId).Concat(map.Regions.Select(r => r.EntityId)).Concat(map.Events.Select(e => e.EntityId));
    /// <summary>
    /// Negative ids are dropped, so parts with -1 and 5 plus a region with 7 give 5, 7, in part,
    /// region, event order.
    /// </summary>
    internal static IEnumerable<int> EntityIds(Msbb map) => AllEntityIds(map).Where(id => id >= 0);

    internal static Archetype Archetype(Msbb map, MsbPart part)
    {
        MsbEnemyBlock enemy = new(part);
        return new(map.ModelNameOf(part), enemy.NpcParamId, enemy.ThinkParamId, enemy.CharaInitId);
    }

    internal static int EnsureModel(Msbb map, string name, int type, string sibPath, out bool added)
    {
        // Key on the (type, name) pair.
        for (int i = 0; i < map.Models.Count; i++)
        {
            if (map.Models[i].Type == type && map.Models[i].Name == name) { added = false; return i; }
        }
        // The new model's index is whatever AddModel returns, and added tells the caller that a
        // model was appended.
        added = true;
        return map.AddModel(new MsbModel(type, name, sibPath));
    }

    internal static int EnsureModel(Msbb map, string name, int type, string sibPath = "")
        => EnsureModel(map, name, type, sibPath, out _);

    /// <summary>
    /// Only a path ending in .msb, in any letter case, uses Write; any other path, such as
    /// map.msb.dcx, uses WriteDcx.
    /// </summary>
    internal static void Save(Msbb map, string path) => File.WriteAllBytes(path, path.EndsWith(".msb", StringComparison.OrdinalIgnoreCase) ? map.Write() : map.WriteDcx());
}
