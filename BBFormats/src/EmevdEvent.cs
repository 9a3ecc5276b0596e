namespace BBFormats;

/// <summary>
/// One EMEVD instruction: a bank, an id, and its argument bytes, kept opaque.
/// </summary>
public sealed class EmevdInstruction(int bank, int id, byte[]? args = null)
{
    /// <summary>
    /// Bank and Id are kept as given; this model does not check them.
    /// </summary>
    public int Bank { get; set; } = bank;
    public int Id { get; set; } = id;
    /// <summary>
    /// A null argument block becomes empty, so Args is never null.
    /// </summary>
    public byte[] Args { get; set; } = args ?? [];
}

/// <summary>
/// One parameter relocation of an event: the instruction it applies to, the target byte in that instruction's
/// arguments, the source byte in the parameter block, the byte count, and a reserved word kept as read.
/// </summary>
public sealed record EmevdParameter(
    long InstructionIndex,
    long TargetStartByte,
    long SourceStartByte,
    int ByteCount,
    int Reserved = 0);

/// <summary>Per-event rest behaviour, kept as read.</summary>
public enum EmevdRest : byte
{
    /// <summary>
    /// The values are stored as read; this model gives them no meaning.
    /// </summary>
    Default = 0,
    B40 = 1,
    W0 = 2,
    BC0 = 3,
    W100 = 4,
}

/// <summary>
/// One EMEVD event: its id, its instructions and its parameter relocations.
/// </summary>
public sealed class EmevdEvent(long id, EmevdRest rest = EmevdRest.Default)
{
    /// <summary>
    /// Id is a long here; this model does not limit its range.
    /// </summary>
    public long Id { get; set; } = id;
    /// <summary>
    /// Parameters refer to entries here by index, so reordering instructions breaks their
    /// InstructionIndex.
    /// </summary>
    public List<EmevdInstruction> Instructions { get; } = [];
    /// <summary>
    /// Each entry copies ByteCount bytes from the parameter block into one instruction's Args.
    /// </summary>
    public List<EmevdParameter> Parameters { get; } = [];

    /// <summary>The event's rest behaviour (see <see cref="EmevdRest"/>).</summary>
    public EmevdRest Rest { get; set; } = rest;

    /// <summary>Optional parameter offset; null when not set.</summary>
    public ulong? ParameterlessOffset { get; set; }
}
