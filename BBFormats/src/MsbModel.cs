namespace BBFormats;

/// <summary>
/// A model reference: a type and two names.
/// </summary>
public sealed class MsbModel
{
    public int Type { get; set; }
    public string Name { get; set; }
    public string SibPath { get; set; }

    public MsbModel(int type, string name, string sibPath)
    {
        Type = type;
        Name = name;
        SibPath = sibPath;
    }

    /// <summary>
    /// Strings are immutable, so the copy shares nothing mutable.
    /// </summary>
    public MsbModel Clone() => new(Type, Name, SibPath);
}
