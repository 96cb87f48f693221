using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SocketIOClient;

namespace SOLNOTEC.Support
{
  /// <summary>
  /// A Socket.IO connection with the client's own reconnection off: the owner decides when to
  /// open again. onClosed is raised once for each connection that ends or fails, a refused one
  /// too, but not after Dispose.
  /// </summary>
  public class SOLNOTECSocketIO : IDisposable
  {
    public Action onReady;
    public Action<string, JArray> onEvent;
    public Action<string> onRefused;
    public Action<string> onClosed;
    public Action<string> onConsole;
    public Action<string, Exception> onException;

    private SocketIO socket;
    private Task opening;
    private bool disposed = false, closed = false;

    public bool isReady { get { return socket?.Connected ?? false; } }

    public void Link(string url, string token)
    {
      onConsole?.Invoke($"SOLNOTECSocketIO::Link {url}");

      socket = new SocketIO(url, new SocketIOOptions
      {
        Reconnection = false,
        ExtraHeaders = new Dictionary<string, string> { ["Authorization"] = "Bearer " + token }
      });
      socket.OnConnected += (s, e) => { if (!disposed) onReady?.Invoke(); };
      socket.OnError += (s, e) => { if (disposed) return; onRefused?.Invoke(e); close(e); };
      socket.OnDisconnected += (s, e) => close(e);
      socket.OnAny((name, response) => { if (!disposed) onEvent?.Invoke(name, JArray.Parse(response.ToString())); });
    }
    public void Open()
    {
      var s = socket;

      opening = Task.Run(async () =>
      {
        try
        {
          await s.ConnectAsync();
        }
        catch (Exception ex)
        {
          onException?.Invoke("SOLNOTECSocketIO::Open", ex);
          close(ex.Message);
        }
      });
    }
    public void Emit(string name, params object[] args)
    {
      onConsole?.Invoke($"SOLNOTECSocketIO::Emit {name}");

      socket?.EmitAsync(name, args).ContinueWith(t => onException?.Invoke("SOLNOTECSocketIO::Emit", t.Exception), TaskContinuationOptions.OnlyOnFaulted);
    }
    public void Dispose()
    {
      var s = socket;

      disposed = true;
      // The client cannot be disposed before its connection has started, so it is disposed once
      // the open under way has ended; one never opened holds nothing.
      opening?.ContinueWith(t => s.Dispose());
    }

    private void close(string reason)
    {
      lock (this)
      {
        if (closed || disposed) return;
        closed = true;
      }

      onClosed?.Invoke(reason);
    }
  }
}
