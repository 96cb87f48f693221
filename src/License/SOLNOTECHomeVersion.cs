/*
 * Reads and caches the control system's OS version by running the console VER command and matching
 * its output, for callers that check a minimum version. All access goes through one lock, so one
 * lookup runs at a time. Once found, the version is not looked up again.
 */
using Crestron.SimplSharp;
using System;
using System.Text.RegularExpressions;

namespace SOLNOTEC.License
{
  public static class SOLNOTECHomeVersion
  {
    public static Action<string> onConsole;
    public static Action<string, Exception> onException;

    private static readonly object lockobject = new object();

    private static string _versionString = string.Empty;

    private static int _major = 0, _minor = 0, _attempts = 0;

    public static string version()
    {
      onConsole?.Invoke("SOLNOTECHomeVersion::version - ckeck/record system version");

      lock (lockobject)
      {
        lookup();
        return _versionString;
      }
    }
    public static bool atLeast(int major, int minor, bool unknown = false)
    {
      onConsole?.Invoke($"SOLNOTECHomeVersion::check - ckeck system version >= {major}.{minor}");

      lock (lockobject)
      {
        lookup();

        // For example, a version of 2.8 gives true for atLeast(2, 7) and false for atLeast(3, 0).
        if (_versionString == string.Empty) return unknown;
        else if (_major > major || (_major == major && _minor >= minor)) return true;

        return false;
      }
    }

    private static void lookup()
    {
      // Lookups stop after three attempts, whether they succeed or not. If the output never
      // matches, the version stays empty and atLeast returns unknown from then on.
      if (_versionString != string.Empty || _attempts >= 3) return;

      _attempts += 1;
      onConsole?.Invoke($"SOLNOTECHomeVersion::lookup - lookup version attempt #{_attempts}");

      try
      {
        var output = string.Empty;
        var result = CrestronConsole.SendControlSystemCommand("VER", ref output);
        
        var match = regexVersionGroup(output);

        onConsole?.Invoke($"SOLNOTECHomeVersion::lookup - CrestronConsole result={result}; match={match.Success}");

        if (match.Success)
        {
          // Both patterns put the version text in group 1 and its major and minor numbers in
          // groups 2 and 3.
          _major = int.Parse(match.Groups[2].Value);
          _minor  = int.Parse(match.Groups[3].Value);
          _versionString = match.Groups[1].Value;
        }
      }
      catch(Exception ex)
      {
        onException?.Invoke($"SOLNOTECHomeVersion::lookup - exception!", ex);
      }
    }
    private static Match regexVersionGroup(string input)
    {
      onConsole?.Invoke("SOLNOTECHomeVersion::regexVersionGroup -> runs regular expressions against input");
      
      var m = Match.Empty;

      foreach (var x in new string[] { "Home +OS +((\\d+)\\.(\\d+)\\.(\\d+)\\.(\\d+))", "OS +((\\d+)\\.(\\d+)\\.(\\d+)\\.(\\d+)-(\\d+))" })
      {
        // Each pattern is anchored with $, so the version text must end the output; the first
        // pattern that matches wins.
        m = Regex.Match (input ?? string.Empty, x + "$");
        if (m.Success) break;
      }

      return m;
    }
  }
}
