namespace SOLNOTEC.License
{
  /// <summary>
  /// Folders and names of the licence files, relative to the program's working folder.
  /// </summary>
  public static class SOLNOTECLicensePaths
  {
    public const string cSKUregister = "SOLNOTEC/register";
    public const string cSKUrequired = "SOLNOTEC/required";
    public const string cOptions = "SOLNOTEC/options";
    public const string cDevelopment = "development";
    public const string cPattern = "*";

    public static readonly string[] cBundles = new string[] { "BASIC", "PRO" };
  }
}
