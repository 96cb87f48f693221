using System;

namespace SOLNOTEC.BaseClass
{
  /// <summary>
  /// Base of a cloud driver: the callbacks that the calling program sets and the link state that
  /// the driver reports.
  /// </summary>
  public abstract class SOLNOTECBaseActions : IDisposable
  {
    public Action<string> onConsole;
    public Action<string, Exception> onException;
    public Action<string> onError;
    public Action onBegin;
    public Action onEnd;
    public Action onInvalidLogin;
    public Action<CPLLCHVACDevice> onAdd;
    public Action<CPLLCHVACDevice> onUpdate;

    public bool isLinked { get; protected set; } = false;
    public bool isOnline { get; protected set; } = false;
    public bool isCentigrade { get; protected set; } = true;
    public virtual int pollingSeconds { get; set; } = 60;

    public virtual void Dispose()
    {
    }
  }
}
