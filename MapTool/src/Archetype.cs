/// <summary>
/// What makes an enemy part the enemy it is: its model name and the params it draws on.
/// </summary>
internal sealed record Archetype(string Model, int NpcParamId, int ThinkParamId, int CharaInitId);
