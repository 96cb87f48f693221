namespace SOLNOTEC.License
{
  /// <summary>
  /// One licence file name read back into its parts.
  /// </summary>
  public class SkuKey
  {
    public string sku = string.Empty;
    public string key = string.Empty;
    public string id = string.Empty;
    public string version = string.Empty;
    public string bundle = string.Empty;
    public bool isEntry = false;
  }
}
