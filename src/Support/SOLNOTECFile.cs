using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SOLNOTEC.Support
{
  public static class SOLNOTECFile
  {
    public static void EnsureDirectory(string folder)
    {
      Directory.CreateDirectory(folder);
    }
    /// <summary>
    /// Names, without their folder, of the files in the folder that match the pattern.
    /// </summary>
    public static List<string> List(string folder, string pattern)
    {
      return Directory.GetFiles(folder, pattern).Select(Path.GetFileName).ToList();
    }
    public static bool Exists(string folder, string name)
    {
      return File.Exists(Path.Combine(folder, name));
    }
    /// <summary>
    /// Writes a temporary file beside the target and moves it into place, so a reader never sees
    /// a half-written file.
    /// </summary>
    public static void WriteAtomic(string folder, string name, string text)
    {
      var path = Path.Combine(folder, name);
      var temporary = path + ".tmp";

      File.WriteAllText(temporary, text);
      if (File.Exists(path)) File.Delete(path);
      File.Move(temporary, path);
    }
    public static void Delete(string folder, string name)
    {
      File.Delete(Path.Combine(folder, name));
    }
  }
}
