using System;
using System.Threading;

namespace SOLNOTEC.Support
{
  /// <summary>
  /// Calls onTimedout once per interval; after Failed() the wait doubles, up to backoffMaximum
  /// seconds, until Succeeded() returns it to the interval.
  /// </summary>
  public class SOLNOTECPolling : IDisposable
  {
    public Action onTimedout;
    public Action<string> onConsole;
    public Action<string, Exception> onException;
    public int backoffMaximum = 300;

    private readonly object lockobject = new object();
    private int interval, wait;
    private Timer timer;

    public void Start(int seconds)
    {
      onConsole?.Invoke($"SOLNOTECPolling::Start {seconds}");

      lock (lockobject)
      {
        interval = wait = seconds;
        timer?.Dispose();
        timer = new Timer(tick, null, wait * 1000, Timeout.Infinite);
      }
    }
    public void Failed()
    {
      wait = Math.Max(interval, Math.Min(wait * 2, backoffMaximum));
      onConsole?.Invoke($"SOLNOTECPolling::Failed - next in {wait}");
    }
    public void Succeeded()
    {
      wait = interval;
    }
    public void Dispose()
    {
      lock (lockobject)
      {
        timer?.Dispose();
        timer = null;
      }
    }

    // One tick at a time: the next is set only when this one has run, so a slow poll never overlaps.
    private void tick(object state)
    {
      try
      {
        onTimedout?.Invoke();
      }
      catch (Exception ex)
      {
        onException?.Invoke("SOLNOTECPolling::tick", ex);
      }

      lock (lockobject)
      {
        timer?.Change(wait * 1000, Timeout.Infinite);
      }
    }
  }
}
