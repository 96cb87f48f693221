/*
 * Wraps one HttpClient for blocking requests. The constructor fixes certificate checking and
 * connection reuse, and Link then sets the base address, timeout and default content type.
 * getString and postString both go through send, which keeps the reply in Response and returns its
 * body text, or null after any exception.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;

namespace SOLNOTEC.Support
{
  /// <summary>
  /// A JSON client over HttpClient. Header values are sent as given, without validation. Response
  /// is the last reply, or null when the last request got none.
  /// </summary>
  public class SOLNOTECHttp : IDisposable
  {
    public Action<string> onConsole;
    public Action<string, Exception> onException;

    private readonly HttpClient client;
    private string phContentType = string.Empty;

    public HttpResponseMessage Response { get; private set; }

    /// <param name="acceptAnyCertificate">a server certificate is not checked</param>
    /// <param name="keepAlive">connections stay open between requests</param>
    public SOLNOTECHttp(bool acceptAnyCertificate, bool keepAlive)
    {
      var handler = new HttpClientHandler();

      // The callback returns true for every certificate, so any server certificate passes the TLS
      // check.
      if (acceptAnyCertificate) handler.ServerCertificateCustomValidationCallback = (m, c, ch, e) => true;

      client = new HttpClient(handler);
      client.DefaultRequestHeaders.ConnectionClose = !keepAlive;
    }
    public void Link(string baseUrl, int timeoutSeconds, string contentType)
    {
      onConsole?.Invoke($"SOLNOTECHttp::Link {baseUrl}");

      // HttpClient refuses changes to BaseAddress or Timeout once it has sent a request, so Link
      // must come before the first call; relative paths resolve against this base, so it should
      // end in a slash.
      client.BaseAddress = new Uri(baseUrl);
      client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
      phContentType = contentType;
    }
    public void AddAcceptHeader(string value)
    {
      client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", value);
    }
    public void AddDefaultHeader(string name, string value)
    {
      client.DefaultRequestHeaders.TryAddWithoutValidation(name, value);
    }
    public void AddBearerAuthentication(string token)
    {
      client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }
    public string getString(string path)
    {
      return send(new HttpRequestMessage(HttpMethod.Get, path));
    }
    public string postString(string path, string body, Dictionary<string, string> headers, string contentType)
    {
      var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(body ?? string.Empty) };

      // StringContent sets its own text/plain Content-Type, so that header is removed first; the
      // type passed in, or Link's default when it is null, is then the only one.
      request.Content.Headers.Remove("Content-Type");
      request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType ?? phContentType);

      if (headers != null)
        foreach (var x in headers) request.Headers.TryAddWithoutValidation(x.Key, x.Value);

      return send(request);
    }
    public void Dispose()
    {
      client.Dispose();
    }

    private string send(HttpRequestMessage request)
    {
      onConsole?.Invoke($"SOLNOTECHttp::send {request.Method} {request.RequestUri}");

      try
      {
        Response = null;
        // Response is cleared before the call so that a request which throws leaves it null; a
        // reply with an error status still returns its body.
        Response = client.SendAsync(request).GetAwaiter().GetResult();

        return Response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
      }
      catch (Exception ex)
      {
        onException?.Invoke($"SOLNOTECHttp::send {request.RequestUri}", ex);
      }
      finally
      {
        request.Dispose();
      }

      return null;
    }
  }
}
