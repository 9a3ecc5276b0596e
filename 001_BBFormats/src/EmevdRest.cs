namespace BBFormats;

public enum EmevdRest : byte
{
	Default = 0,
	Restart = 1,
	End = 2,
}
