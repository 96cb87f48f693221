namespace SOLNOTEC.BaseClass
{
  /// <summary>
  /// The driver whose user interface shows a device's lists; the calling program hands it in.
  /// </summary>
  public interface ICPLLCOwner
  {
  }
}
