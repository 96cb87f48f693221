using System;

namespace SOLNOTEC.Support
{
  /// <summary>
  /// While started, each logged message is handed to displayMessage.
  /// </summary>
  public class SOLNOTECLogger
  {
    public Action<string> displayMessage;

    private bool started = false;

    public void Start()
    {
      started = true;
    }
    public void Stop()
    {
      started = false;
    }
    public void Log(string message)
    {
      if (started) displayMessage?.Invoke(message);
    }
  }
}
