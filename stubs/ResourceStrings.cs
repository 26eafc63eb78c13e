// Stand-in for the program's hidden-string store. The real store decodes the program's own
// strings; this one decodes nothing and answers each look-up with the number it was given, as text.
internal static class ResourceStrings
{
    public static string bet(int id)
    {
        return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
