/*
 * Gives names to the numeric type codes of MSB events and parts, and to the four MSB tables in
 * order. The event codes skip 3 and 12, and the part codes skip 3, 6 and 7, so they are not
 * contiguous.
 */
using System.Buffers.Binary;

namespace BBFormats;

public static class MsbEventType
{
	public const int Sound = 1;
	public const int Sfx = 2;
	public const int Treasure = 4;
	public const int Generator = 5;
	public const int Tutorial = 6;
	public const int ObjectAction = 7;
	public const int Resurrection = 8;
	public const int MapOffset = 9;
	public const int NavmeshBank = 10;
	public const int EnvLight = 11;
	public const int Wind = 13;
	public const int PatrolRoute = 14;
	public const int DarknessLock = 15;
	public const int Platoon = 16;
	public const int SummonPoint = 17;
}

public static class MsbPartType
{
	public const int MapPiece = 0;
	public const int Object = 1;
	public const int Enemy = 2;
	public const int Player = 4;
	public const int Collision = 5;
	public const int Navmesh = 8;
	public const int DummyObject = 9;
	public const int DummyEnemy = 10;
	public const int ConnectCollision = 11;
}

/// <summary>
/// Members count up from 0 in the order models, events, regions, parts.
/// </summary>
public enum MsbTable
{
	Models = 0,
	Events = 1,
	Regions = 2,
	Parts = 3,
}
