using System;
using System.IO;
using System.Threading;

namespace SOLNOTEC.Support
{
  /// <summary>
  /// A flag that is set while its file exists; once started, the file is checked at once and then
  /// every second, and onChanged is raised on each change, the first time too when it is set.
  /// </summary>
  public class SOLNOTECFileFlag : IDisposable
  {
    public Action<bool> onChanged;
    public Action<string, Exception> onException;

    private readonly string path;
    private bool last = false;
    private Timer timer;

    public SOLNOTECFileFlag(string folder, string name)
    {
      path = Path.Combine(folder, name);
    }
    public bool isSet { get { return File.Exists(path); } }

    public void Start()
    {
      timer?.Dispose();
      timer = new Timer(check, null, 0, 1000);
    }
    public void Dispose()
    {
      timer?.Dispose();
      timer = null;
    }

    private void check(object state)
    {
      try
      {
        var o = isSet;

        if (o == last) return;

        last = o;
        onChanged?.Invoke(o);
      }
      catch (Exception ex)
      {
        onException?.Invoke($"SOLNOTECFileFlag::check {path}", ex);
      }
    }
  }
}
