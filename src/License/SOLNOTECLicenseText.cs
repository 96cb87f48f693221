/*
 * Fixed text for licence file names and configuration lookups: the entry formats join three, five
 * or seven arguments with nothing between, and both patterns capture the rest of a version= or
 * license= line.
 */
namespace SOLNOTEC.License
{
  public static class SOLNOTECLicenseText
  {
    public const string cEntryKey = "{0}{1}{2}";
    public const string cEntryVersion = "{0}{1}{2}{3}{4}";
    public const string cEntryBundle = "{0}{1}{2}{3}{4}{5}{6}";
    public const string cDeveloper = "DEVELOPER";
    public const string cFreeKey = "FREE";
    public const string cSiteSKU = "SITE";
    public const string cBundleSKU = "BUNDLE-";
    public const string cConfigurationEntry = ".driver.cfg";
    public const string cVersionPattern = @"version=([^\r\n]+)";
    public const string cModulePattern = @"license=([^\r\n]+)";
    public const string cModuleRequired = "required";
  }
}
