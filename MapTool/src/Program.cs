/*
 * Dispatches on the shape of the argument array, using list patterns, to four commands. Each
 * command reads a map or an event file, then prints what it finds or writes an edited copy, and
 * returns 0. An argument list that matches no pattern prints the usage text to standard error and
 * returns 2. An InvalidDataException thrown inside any command is reported by its message alone
 * and gives exit code 1; other exceptions are not caught.
 */
using BBFormats;

// The map tool's start: runs MapAccess and EventAccess on the user's files.
const string Usage = "usage: list <map> | events <map> <type> | add-enemy <map> <output> <name> <model> <anchor> | copy-events <emevd> <output>";
try
{
    switch (args)
    {
        case ["list", var path]:
        {
            Msbb map = Msbb.Read(path);
            // Labels line up with map.Parts by index and keep repeated or empty names apart, so
            // indexes are printed through them.
            var parts = map.PartLabels();
            for (int i = 0; i < map.Parts.Count; i++)
            {
                MsbPart part = map.Parts[i];
                // Only enemies get the archetype suffix, and its leading space keeps other lines
                // free of trailing text.
                string archetype = MapAccess.IsEnemy(part) ? $" {MapAccess.Archetype(map, part)}" : "";
                Console.WriteLine($"part {parts[i]}: {MapAccess.Kind(part)} at {string.Join(" ", MapAccess.Values(part.Position))}{archetype}");
            }
            var regions = map.RegionLabels();
            for (int i = 0; i < map.Regions.Count; i++)
            {
                Console.WriteLine($"region {regions[i]}: {Msbb.ShapeKind(map.Regions[i].Shape)} at {string.Join(" ", MapAccess.Values(map.Regions[i].Position))}");
            }
            Console.WriteLine($"entity ids: {string.Join(" ", MapAccess.EntityIds(map))}");
            return 0;
        }
        // A type that does not parse as an int fails this pattern and falls through to the usage
        // text with exit 2.
        case ["events", var path, var typeText] when int.TryParse(typeText, out int type):
        {
            Msbb map = Msbb.Read(path);
            var parts = map.PartLabels();
            var regions = map.RegionLabels();
            foreach (MsbEvent e in MapAccess.Events(map, type))
            {
                // An index of -1 prints as an empty label, as the generator line in the tool tests
                // shows.
                Console.WriteLine($"{e.Name}: part {MapAccess.Label(parts, e.PartIndex)}, region {MapAccess.Label(regions, e.RegionIndex)}, entity {e.EntityId}");
            }
            return 0;
        }
        case ["add-enemy", var path, var output, var name, var model, var anchor]:
        {
            Msbb map = Msbb.Read(path);
            // The anchor is tried as a part first. A name that is no part goes to the region
            // lookup, whose exception is caught below before anything is written.
            var position = MapAccess.HasPart(map, anchor)
                ? map.Parts[MapAccess.RequirePart(map, anchor, "anchor")].Position
                : map.Regions[MapAccess.RequireRegion(map, anchor, "anchor")].Position;
            // An existing model's index is reused; otherwise a model is added and added is set,
            // which only changes the message.
            int modelIndex = MapAccess.EnsureModel(map, model, MsbPartType.Enemy, "", out bool added);
            Console.WriteLine(added ? $"model {model} added" : $"model {model} found");
            int index = map.AddPart(MsbPart.NewEnemy(name, modelIndex, false, position));
            MapAccess.Save(map, output);
            Console.WriteLine($"enemy {name} added as part {index}, saved to {output}");
            return 0;
        }
        case ["copy-events", var path, var output]:
        {
            Emevd copy = EventAccess.Copy(Emevd.Read(path));
            Console.WriteLine($"{copy.Events.Count} events");
            File.WriteAllBytes(output, EventAccess.Bytes(copy));
            return 0;
        }
        default:
            Console.Error.WriteLine(Usage);
            return 2;
    }
}
catch (InvalidDataException e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
