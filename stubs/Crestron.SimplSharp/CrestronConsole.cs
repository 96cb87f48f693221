// Stand-in for the Crestron SDK's console (the SDK is not served by any registry): only the members
// the library calls. A console command is answered only from a reply that the caller has set here.
using System;
using System.Collections.Generic;

namespace Crestron.SimplSharp
{
  public static class CrestronConsole
  {
    /// <summary>
    /// Replies by console command, set by the calling program or a test.
    /// </summary>
    public static readonly Dictionary<string, string> replies = new Dictionary<string, string>();

    public static void PrintLine(string message)
    {
      Console.WriteLine(message);
    }
    public static bool SendControlSystemCommand(string command, ref string reply)
    {
      lock (replies)
      {
        if (replies.TryGetValue(command, out reply)) return true;
      }

      reply = string.Empty;
      return false;
    }
  }
}
