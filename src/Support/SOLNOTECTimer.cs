using System;
using System.Threading;

namespace SOLNOTEC.Support
{
  /// <summary>
  /// Runs the action after the seconds, then again each period when repeating; Dispose cancels,
  /// also from inside the action.
  /// </summary>
  public class SOLNOTECTimer : IDisposable
  {
    public Action<string, Exception> onException;

    private readonly Action phAction;
    private readonly Timer timer;
    private bool disposed = false;

    public SOLNOTECTimer(Action action, int seconds, bool repeat, bool immediate)
    {
      phAction = action;
      timer = new Timer(run, null, immediate ? 0 : seconds * 1000, repeat ? seconds * 1000 : Timeout.Infinite);
    }
    public void Dispose()
    {
      disposed = true;
      timer.Dispose();
    }

    private void run(object state)
    {
      if (disposed) return;

      try
      {
        phAction?.Invoke();
      }
      catch (Exception ex)
      {
        onException?.Invoke("SOLNOTECTimer::run", ex);
      }
    }
  }
}
