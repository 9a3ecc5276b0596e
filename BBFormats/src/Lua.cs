/*
 * Decodes and encodes two Lua tables whose strings live in a UTF-16 pool after a fixed-size table.
 * Each string is referenced by an absolute 64-bit offset. LuaInfo has a 16-byte header and
 * 0x18-byte goal rows, where a zero offset marks an absent logic-interrupt name. LuaGnl has no
 * count and ends its 8-byte offset list with a zero entry. Both writers compute each string's
 * offset from the current pool position before appending the string.
 */
using System.IO;

namespace BBFormats;

/// <summary>
/// A goal entry of a LUAINFO table.
/// </summary>
public sealed record LuaGoal(int Id, string Name, bool BattleInterrupt, bool LogicInterrupt, string? LogicInterruptName = null);

/// <summary>Goal table of a LUAINFO block.</summary>
public sealed class LuaInfo
{
    public List<LuaGoal> Goals { get; } = [];

    public static LuaInfo Read(byte[] data)
    {
        var r = new Reader(data, "LUAINFO");
        // The header must carry version 1 at byte 4 and zero at byte 12; the goal count is at byte
        // 8.
        if (r.U32(0) != 0x4941554Cu || r.U32(4) != 1 || r.U32(12) != 0)
            throw new InvalidDataException("LUAINFO: not a version-1 LUAI file");

        int count = checked((int)r.U32(8));
        var info = new LuaInfo();
        for (int k = 0; k < count; k++)
        {
            // Row k starts at 0x10 + 0x18k, so k = 2 gives 0x40. The row holds the ID at +0, flag
            // bytes at +4 and +5, a zero 16-bit word at +6, the name offset at +8 and the
            // logic-name offset at +16.
            long o = 0x10 + 0x18 * k;
            uint battle = r.U8(o + 4), logic = r.U8(o + 5);
            // Flags other than 0 or 1 are rejected because they would not survive the bool round
            // trip through Write.
            if (battle > 1 || logic > 1 || r.U16(o + 6) != 0)
                throw new InvalidDataException($"LUAINFO: goal {k} has invalid flag bytes");
            ulong logicName = r.U64(o + 16);
            info.Goals.Add(new LuaGoal(
                r.I32(o),
                r.Utf16((long)r.U64(o + 8)).Text,
                battle == 1,
                logic == 1,
                logicName == 0 ? null : r.Utf16((long)logicName).Text));
        }
        return info;
    }

    public byte[] Write()
    {
        // Three goals put the string pool at 0x10 + 0x48 = 0x58.
        long stringsBase = 0x10 + 0x18L * Goals.Count;
        var strings = new Writer();
        var rows = new Writer();
        foreach (var goal in Goals)
        {
            // Offsets are taken before each append so they point at the string's start. Each
            // goal's name is followed by its optional logic-interrupt name in the pool.
            long nameOffset = stringsBase + strings.Position;
            strings.Utf16(goal.Name);
            long logicNameOffset = 0;
            if (goal.LogicInterruptName != null)
            {
                logicNameOffset = stringsBase + strings.Position;
                strings.Utf16(goal.LogicInterruptName);
            }

            rows.I32(goal.Id);
            rows.U8((byte)(goal.BattleInterrupt ? 1 : 0));
            rows.U8((byte)(goal.LogicInterrupt ? 1 : 0));
            rows.U16(0);
            rows.U64((ulong)nameOffset);
            rows.U64((ulong)logicNameOffset);
        }

        var file = new Writer();
        file.Bytes("LUAI"u8);
        file.U32(1);
        file.U32((uint)Goals.Count);
        file.U32(0);
        file.Bytes(rows.ToArray());
        file.Bytes(strings.ToArray());
        file.PadTo(16);
        return file.ToArray();
    }
}

/// <summary>Global-name list of a LUAGNL block (zero-terminated offset array).</summary>
public sealed class LuaGnl
{
    public List<string> Globals { get; } = [];

    public static LuaGnl Read(byte[] data)
    {
        var r = new Reader(data, "LUAGNL");
        var g = new LuaGnl();
        // No count is stored, so reading stops at the first zero offset.
        for (long o = 0; ; o += 8)
        {
            ulong offset = r.U64(o);
            if (offset == 0) break;
            g.Globals.Add(r.Utf16((long)offset).Text);
        }
        return g;
    }

    public byte[] Write()
    {
        // The table has one 8-byte slot per global plus the zero terminator; 3 globals put the
        // strings at 32.
        long stringsBase = 8L * (Globals.Count + 1);
        var strings = new Writer();
        var table = new Writer();
        foreach (var s in Globals)
        {
            table.U64(checked((ulong)(stringsBase + strings.Position)));
            strings.Utf16(s);
        }
        // This zero terminator is what tells Read where the list ends.
        table.U64(0);
        table.Bytes(strings.ToArray());
        table.PadTo(16);
        return table.ToArray();
    }
}
