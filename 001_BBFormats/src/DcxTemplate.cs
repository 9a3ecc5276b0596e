namespace BBFormats;

/// <summary>Which encoder a DCX was written with.</summary>
public enum DcxTemplate
{
	Common,
	Alt,
}
