namespace SOLNOTEC.BaseClass
{
  /// <summary>
  /// A device whose state a list of buttons shows, and the settings the list is drawn with.
  /// </summary>
  public class SOLNOTECListButtonsDevice
  {
    public class Settings
    {
      public string coverType { get; set; } = string.Empty;
    }

    public string Name { get; set; } = string.Empty;
    public Settings settings { get; set; } = new Settings();
  }
}
