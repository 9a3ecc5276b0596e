using System.Text;

namespace BBFormats;

/// <summary>
/// Shared text encodings and fixed-width ASCII field decoding.
/// </summary>
internal static class Text
{
    private static Encoding? shiftJis;

    /// <summary>Shift-JIS on .NET needs the code-page provider registered before first use.</summary>
    public static Encoding ShiftJis
    {
        get
        {
            // The null check and registration are not locked; concurrent first calls may both
            // register and fetch the encoding.
            if (shiftJis == null)
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                // Code page 932 is the Windows form of Shift-JIS.
                shiftJis = Encoding.GetEncoding(932);
            }
            return shiftJis;
        }
    }

    /// <summary>Reads a NUL-terminated ASCII string out of a fixed-width field.</summary>
    public static string FixedAscii(byte[] data, int offset, int width)
    {
        // A field with no NUL uses its full width.
        var nul = Array.IndexOf(data, (byte)0, offset, width);
        var end = nul < 0 ? offset + width : nul;
        return Encoding.ASCII.GetString(data, offset, end - offset);
    }
}
