using System;
using System.Text;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Support
{
  public static class SOLNOTECAzureB2C
  {
    /// <summary>
    /// The payload claims of a JWT, not verified; empty for a token that cannot be read.
    /// </summary>
    public static JObject claims(string token)
    {
      try
      {
        var payload = token.Split('.')[1].Replace('-', '+').Replace('_', '/');

        payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
        return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
      }
      catch
      {
        return new JObject();
      }
    }
  }
}
