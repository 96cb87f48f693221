// Stand-in for the library's hidden string table: hands back each id's own decimal text, so the code
// runs with stable opaque names. It decodes nothing.
internal static class ai
{
  internal static string hq(int id) => id.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
