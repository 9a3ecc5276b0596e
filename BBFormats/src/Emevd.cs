/*
 * Converts an EMEVD event file between bytes and an object model. Read parses a 144-byte header of
 * eight (count, offset) section pairs, walks the fixed-size event, instruction and parameter
 * records, and copies argument bytes, linked-file offsets and the string heap out as raw blobs.
 * Write rebuilds each section in its own Writer and turns running counts and positions into
 * section-relative offsets. It then lays the sections out after the header and fills in the pair
 * table. ReadFile unwraps DCX and records its template, which Write(path) uses to decide whether
 * to re-wrap the output.
 */
using System.Buffers.Binary;
using System.IO;

namespace BBFormats;

/// <summary>
/// Whole-file codec for the game’s <c>Event.emevd.dcx</c>. The reader rejects
/// non-empty layer tables, instruction layers and nonzero reserved
/// bytes. Instruction argument bytes are not interpreted.
/// </summary>
public sealed class Emevd
{
    /// <summary>
    /// None32 marks an absent offset, used for an empty argument block or for a parameterless event
    /// with no stored offset. NoInstructions is written as the first-instruction offset of an event
    /// that has no instructions.
    /// </summary>
    private const ulong None32 = 0xFFFF_FFFF, NoInstructions = ulong.MaxValue;

    /// <summary>File header flags.</summary>
    public byte[] Flags { get; set; } = [0x00, 0xFF, 0x00, 0x00];

    public uint Version { get; set; } = 204;

    public List<EmevdEvent> Events { get; } = [];

    /// <summary>
    /// Raw 8-byte values from the linked-file section, written back in the same order without
    /// interpretation.
    /// </summary>
    public List<ulong> LinkedFileOffsets { get; } = [];

    /// <summary>String heap exactly as stored.</summary>
    public byte[] Strings { get; set; } = [];

    /// <summary>
    /// Null when the input was a raw image, in which case Write(path) writes raw bytes; otherwise
    /// it re-wraps the output with this template.
    /// </summary>
    public DcxTemplate? DcxTemplate { get; set; }

    // ---- read ----

    public static Emevd ReadFile(byte[] file)
    {
        if (!Dcx.IsDcx(file)) return Read(file);
        var emevd = Read(Dcx.Decompress(file, out var template));
        emevd.DcxTemplate = template;
        return emevd;
    }

    public static Emevd Read(string path) => ReadFile(File.ReadAllBytes(path));

    public static Emevd Read(byte[] data)
    {
        var r = new Reader(data, "EMEVD");
        // Read little-endian, this constant is the bytes E, V, D, NUL, the same four bytes Write
        // emits.
        if (r.U32(0x00) != 0x00445645) throw new InvalidDataException("EMEVD: missing EVD signature");

        var emevd = new Emevd
        {
            Flags = r.Slice(0x04, 4),
            Version = r.U32(0x08),
        };
        // The size word must equal the exact buffer length, so trailing bytes or a truncated
        // buffer are rejected.
        if (r.U32(0x0C) != data.Length) throw new InvalidDataException("EMEVD: size field disagrees with length");

        // Sections 2 and 3 hold layer data and only their counts are checked. Write points both at
        // the argument block with count 0.
        var events = Section(0);
        var instructions = Section(1);
        var layerEvents = Section(2); // must be empty: never used, nothing to carry
        var layerInstructions = Section(3);
        var parameters = Section(4);
        var linkedFiles = Section(5);
        var arguments = Section(6);
        var strings = Section(7);
        if (layerEvents.Count != 0 || layerInstructions.Count != 0)
            throw new InvalidDataException("EMEVD: layer tables are not empty (never in Bloodborne)");

        // Events (48)
        for (ulong k = 0; k < events.Count; k++)
        {
            // Events are 48-byte records: id at 0, instruction count and first offset at 8 and 16,
            // parameter count and first offset at 24 and 32, the rest byte at 40, then seven zero
            // bytes.
            long b = (long)events.Offset + 48L * (long)k;
            ulong instructionCount = r.U64(b + 8),
                instructionFirst = r.U64(b + 16),
                parameterCount = r.U64(b + 24),
                parameterFirst = r.U64(b + 32);
            uint rest = r.U8(b + 40);
            // The rest byte must be one of the EmevdRest values 0 to 4, and the padding after it
            // must be zero.
            if (!Enum.IsDefined((EmevdRest)rest) || !r.AllZero(b + 41, b + 48))
                throw new InvalidDataException($"EMEVD: event {k} has invalid rest behaviour bytes");
            var e = new EmevdEvent(r.I64(b), (EmevdRest)rest);
            for (ulong j = 0; j < instructionCount; j++)
            {
                // instructionFirst is a byte offset into the instruction section, not an index.
                // Records are 32 bytes, so first 96 and j 1 gives section offset + 128.
                long ip = (long)(instructions.Offset + instructionFirst) + 32L * (long)j;
                ulong argLength = r.U64(ip + 8), argOffset = r.U64(ip + 16);
                // Bytes 24 to 31 must be -1 then 0, the no-layer form that Write always emits.
                if (r.I32(ip + 24) != -1 || r.U32(ip + 28) != 0)
                    throw new InvalidDataException($"EMEVD: event {k} instruction {j} has a layer (never in Bloodborne)");
                // argOffset is relative to the argument section. A zero length skips the slice, so
                // the None32 offset Write stores for empty arguments is never followed.
                e.Instructions.Add(new EmevdInstruction(
                    r.I32(ip), r.I32(ip + 4),
                    argLength == 0 ? [] : r.Slice((long)(arguments.Offset + argOffset), (long)argLength)));
            }

            // Only parameterless events keep their stored offset, so Write can emit it again
            // instead of None32; when parameters exist, Write derives the offset from the running
            // count.
            if (parameterCount == 0) e.ParameterlessOffset = parameterFirst;
            for (ulong j = 0; j < parameterCount; j++)
            {
                // Like instructions, parameterFirst is a byte offset into the parameter section,
                // which holds 32-byte records.
                long p = (long)(parameters.Offset + parameterFirst) + 32L * (long)j;
                e.Parameters.Add(new EmevdParameter(r.I64(p), r.I64(p + 8), r.I64(p + 16), r.I32(p + 24), r.I32(p + 28)));
            }

            emevd.Events.Add(e);
        }

        for (ulong k = 0; k < linkedFiles.Count; k++)
            emevd.LinkedFileOffsets.Add(r.U64((long)linkedFiles.Offset + 8L * (long)k));
        // The string heap's count is its length in bytes.
        emevd.Strings = r.Slice((long)strings.Offset, (long)strings.Count);
        return emevd;

        // (count, offset) pairs after the 16-byte header
        (ulong Count, ulong Offset) Section(int k) => (r.U64(0x10 + 0x10 * k), r.U64(0x18 + 0x10 * k));
    }

    // ---- write ----

    public byte[] Write()
    {
        // Each section is packed contiguously after the 144-byte
        // header; only the argument block is padded to 16 bytes.
        var events = new Writer();
        var instructions = new Writer();
        var arguments = new Writer();
        var parameters = new Writer();
        ulong instructionCount = 0, parameterCount = 0;
        foreach (var e in Events)
        {
            // First offsets are running byte offsets across all events: with 3 instructions
            // already written, the next event's first is 96.
            ulong instructionFirst = e.Instructions.Count == 0 ? NoInstructions : 32 * instructionCount;
            // With no parameters, the offset read from the input is reused, otherwise None32.
            ulong parameterFirst = e.Parameters.Count > 0 ? 32 * parameterCount : e.ParameterlessOffset ?? None32;
            events.I64(e.Id);
            events.U64((ulong)e.Instructions.Count);
            events.U64(instructionFirst);
            events.U64((ulong)e.Parameters.Count);
            events.U64(parameterFirst);
            events.U8((byte)e.Rest);
            events.Zeros(7);

            foreach (var x in e.Instructions)
            {
                // Argument blocks must be whole 4-byte words.
                if (x.Args.Length % 4 != 0)
                    throw new InvalidDataException($"EMEVD: event {e.Id} instruction {x.Bank}[{x.Id}] args are not a multiple of 4 bytes");
                var packed = x.Args.Length != 0;
                instructions.I32(x.Bank);
                instructions.I32(x.Id);
                instructions.U64((ulong)x.Args.Length);
                // Empty argument blocks get 0xFFFFFFFF as their offset; non-empty ones point into
                // the argument block.
                instructions.U64(packed ? (ulong)arguments.Position : None32);
                // Layer fields, fixed to -1 and 0 as Read requires.
                instructions.I32(-1);
                instructions.U32(0);
                arguments.Bytes(x.Args);
            }

            foreach (var p in e.Parameters)
            {
                // InstructionIndex is relative to this event's own instruction list, so it must
                // lie in 0 to count - 1.
                if (p.InstructionIndex < 0 || p.InstructionIndex >= e.Instructions.Count)
                    throw new InvalidDataException($"EMEVD: event {e.Id} parameter names instruction {p.InstructionIndex}");
                parameters.I64(p.InstructionIndex);
                parameters.I64(p.TargetStartByte);
                parameters.I64(p.SourceStartByte);
                parameters.I32(p.ByteCount);
                parameters.I32(p.Reserved);
            }

            instructionCount += (ulong)e.Instructions.Count;
            parameterCount += (ulong)e.Parameters.Count;
        }
        // Padding comes after all arguments, so the byte count written for section 6 includes it;
        // for example, 20 bytes of arguments become 32.
        arguments.PadTo(16);

        // Offsets chain from the header end at 0x90 (16 bytes plus eight 16-byte pairs). One event
        // with one instruction gives instructions at 0xC0 and arguments at 0xE0.
        long eventOffset = 0x90, instructionOffset = eventOffset + events.Position;
        long argumentOffset = instructionOffset + instructions.Position, argumentEnd = argumentOffset + arguments.Position;
        long parameterOffset = argumentEnd, linkedOffset = parameterOffset + parameters.Position;
        long stringsOffset = linkedOffset + 8L * LinkedFileOffsets.Count, fileSize = stringsOffset + Strings.Length;

        var w = new Writer();
        w.Bytes("EVD\0"u8);
        w.Bytes(Flags);
        w.U32(Version);
        // The checked cast throws if the total does not fit in 32 bits, rather than writing a
        // wrapped size that Read would reject.
        w.U32(checked((uint)fileSize));
        // header at 0x10 = tuple(0) = events, ..., tuple(7) = strings
        Pair((ulong)Events.Count, 0x90);
        Pair(instructionCount, instructionOffset);
        Pair(0, argumentOffset); // second layer-event table, empty
        Pair(0, argumentOffset); // second layer-instruction table, empty
        Pair(parameterCount, parameterOffset);
        Pair((ulong)LinkedFileOffsets.Count, linkedOffset);
        Pair((ulong)arguments.Position, argumentOffset);
        Pair((ulong)Strings.Length, stringsOffset);
        // Blocks are appended in the same order their offsets were computed above, so any
        // reordering here must be matched there.
        w.Bytes(events.ToArray());
        w.Bytes(instructions.ToArray());
        w.Bytes(arguments.ToArray());
        w.Bytes(parameters.ToArray());
        foreach (var v in LinkedFileOffsets) w.U64(v);
        w.Bytes(Strings);
        return w.ToArray();

        void Pair(ulong count, long offset)
        {
            w.U64(count);
            w.U64((ulong)offset);
        }
    }

    /// <summary>Compressed output. Write (path) uses this when the file came from a DCX.</summary>
    public byte[] WriteDcx() => Dcx.Compress(Write(), DcxTemplate.GetValueOrDefault());

    public void Write(string path) => File.WriteAllBytes(path, DcxTemplate == null ? Write() : WriteDcx());
}
