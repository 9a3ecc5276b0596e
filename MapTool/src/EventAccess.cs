/*
 * Serializes event files, using WriteDcx when a DCX template is set, and copies them through a
 * write-read round trip.
 */
using BBFormats;

internal static class EventAccess
{
    internal static byte[] Bytes(Emevd file) => file.DcxTemplate is null ? file.Write() : file.WriteDcx();
    internal static Emevd Copy(Emevd file)
    {
        Emevd copy = Emevd.Read(file.Write());
        copy.DcxTemplate = file.DcxTemplate;
        return copy;
    }
}
