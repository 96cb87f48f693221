/*
 * Builds, parses and manages license file names. Entry names join a sanitized key, the SKU and an
 * optional id, version and bundle, and parse splits them back into a SkuKey. The folder helpers
 * create, list, write and delete these files through SOLNOTECFile and report exceptions to
 * onException instead of throwing. The assembly helpers read the module's embedded configuration
 * resource to extract the driver version and whether a license is required.
 */
using Crestron.SimplSharp;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;

namespace SOLNOTEC.License
{
  public static class SOLNOTECLicenseFiles
  {
    public static Action<string> onConsole;
    public static Action<string, Exception> onException;

    // Compliance utilities

    public static void ensureDirs()
    {
      onConsole?.Invoke("SOLNOTECLicenseFiles::ensureDirs");

      // One try covers all three folders, so a failure on the first skips the rest.
      try
      {
        Support.SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cSKUregister);
        Support.SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cSKUrequired);
        Support.SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cOptions);
      }
      catch (Exception ex)
      {
        onException?.Invoke($"SOLNOTECLicenseFiles::ensureDirs", ex);
      }
    }

    public static void clearFolder(string folder)
    {
      onConsole?.Invoke($"SOLNOTECLicenseFiles::clearFolder - {folder}");

      try
      {
        // Each delete reports its own failure and the loop continues; only a listing failure ends
        // it early.
        foreach (var x in Support.SOLNOTECFile.List(folder, SOLNOTECLicensePaths.cPattern))
        {
          delete(folder, x);
        }
      }
      catch (Exception ex)
      {
        onException?.Invoke($"SOLNOTECLicenseFiles::clearFolder", ex);
      }
    }

    // Entry utilities

    public static string entryName(string sku, string key, string id = "", string version = "", string bundle = "")
    {
      onConsole?.Invoke($"SOLNOTECLicenseFiles::entryName - for {sku} {id} {version} {bundle}");

      // The key goes through fileKey and the id and version are sanitized. A bundle is kept only
      // if isBundle accepts it.
      string
        f = string.Format(SOLNOTECLicenseText.cEntryKey, fileKey(key), '~', sku),
        i = fileId(id), v = fileVersion(version), 
        b = isBundle(bundle) ? bundle : string.Empty;

      // The most specific field picks the format, and a bundle entry always carries the id and
      // version, even when they are empty.
      if (b != string.Empty) return string.Format(SOLNOTECLicenseText.cEntryBundle, f, '~', i, '~', v, '~', b);

      if (v != string.Empty) return string.Format(SOLNOTECLicenseText.cEntryVersion, f, '~', i, '~', v);

      if (i != string.Empty) return string.Format(SOLNOTECLicenseText.cEntryKey, f, '~', i);

      return f;
    }
    public static string fileVersion(string version)
    {
      onConsole?.Invoke("SOLNOTECLicenseFiles::fileVersion - sanitizes file character for version");
      
      var s = string.Empty;
      var value = (version ?? string.Empty).Trim();
      var max = 16;

      // Keeps only digits and dots, up to 16 characters, so " v1.2.3-beta4 " becomes "1.2.34".
      for (var i = 0; i < value.Length; i++)
      {
        var c = value[i];

        if (s.Length == max)
          break;

        if (c == '.' || (c >= '0' && c <= '9'))
          s += $"{c}";
      }

      return s;
    }

    public static string fileId(string id)
    {
      onConsole?.Invoke("SOLNOTECLicenseFiles::fileId - sanitizes file name characters for id");

      var s = string.Empty;
      var value = (id ?? string.Empty).Trim();
      var max = 32;

      // Keeps only ASCII letters and digits, up to 32 characters, so "ab-12_C" becomes "ab12C".
      for (var i = 0; i < value.Length; i++)
      {
        var c = value[i];

        if (s.Length == max)
          break;

        if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
          s += $"{c}";
      }

      return s;
    }

    public static string fileKey(string key)
    {
      onConsole?.Invoke("SOLNOTECLicenseFiles::fileKey - sanitizes key for file name");

      var s = (key ?? string.Empty).Trim().ToUpper();
      var max = 64;

      // A key longer than 64 characters, or one with any character other than hex digits and
      // dashes, is replaced by cDeveloper. An empty or null key stays empty, and "ab-12" becomes
      // "AB-12".
      if (s.Length > max)
        return SOLNOTECLicenseText.cDeveloper;

      foreach (var c in s)
      {
        if (c == '-')
          continue;

        if (c >= '0' && c <= '9')
          continue;

        if (c >= 'A' && c <= 'F')
          continue;

        return SOLNOTECLicenseText.cDeveloper;
      }

      return s;
    }
    public static string freeName(string sku, string id = "", string version = "")
    {
      onConsole?.Invoke($"SOLNOTECLicenseFiles::freeName for sku {sku} {id} {version}");

      return SOLNOTECLicenseText.cFreeKey + entryName(sku, string.Empty, id, version);
    }
    public static bool isFree(SkuKey sk)
    {
      onConsole?.Invoke($"SOLNOTECLicenseFiles::isFree for sku {sk.sku}");
      
      // Only parsed entries count, and the key must equal cFreeKey exactly.
      return (sk.isEntry && string.Equals(sk.key, SOLNOTECLicenseText.cFreeKey, StringComparison.Ordinal));
    }

    public static string siteName(string key)
    {
      onConsole?.Invoke($"SOLNOTECLicenseFiles::siteName");
      
      return entryName(SOLNOTECLicenseText.cSiteSKU, key);
    }

    // Bundle utilities

    public static bool isBundle(string bundle)
    {
      onConsole?.Invoke($"SOLNOTECLicenseFiles::isBundle - {bundle}");

      if (string.IsNullOrEmpty(bundle)) return false;
      return (Array.IndexOf(SOLNOTECLicensePaths.cBundles, bundle) >= 0);
    }
    public static string bundleSku(string bundle)
    {
      onConsole?.Invoke($"SOLNOTECLicenseFiles::bundleSku - {bundle}");

      if (!isBundle(bundle)) return string.Empty;

      return SOLNOTECLicenseText.cBundleSKU + bundle;
    }
    public static string bundleOfSku(string sku)
    {
      onConsole?.Invoke($"SOLNOTECLicenseFiles::bundleOfSku - {sku}");

      foreach (var x in SOLNOTECLicensePaths.cBundles)
        if (string.Equals(sku, SOLNOTECLicenseText.cBundleSKU + x, StringComparison.Ordinal)) return x;

      return string.Empty;
    }

    public static string bundleName(string bundle, string key)
    {
      onConsole?.Invoke($"SOLNOTECLicenseFiles::bundleName - {bundle}");
      
      return SOLNOTECLicenseFiles.entryName(SOLNOTECLicenseFiles.bundleSku(bundle), key);
    }

    // File utilities

    public static void writeFlag(string folder, string name)
    {
      onConsole?.Invoke($"SOLNOTECLicenseFiles::writeFlag {folder} {name}");
      
      writeLicense(folder, name);
    }
    private static void writeLicense(string folder, string name)
    {
      onConsole?.Invoke($"SOLNOTECLicenseFiles::writeLicense - {folder} {name}");

      try
      {
        // An existing file is left untouched; otherwise an empty file is written atomically, so
        // the flag is simply the file's presence.
        if (Support.SOLNOTECFile.Exists(folder, name)) return;
        Support.SOLNOTECFile.WriteAtomic(folder, name, string.Empty);
      }
      catch (Exception ex)
      {
        onException?.Invoke($"SOLNOTECLicenseFiles::writeLicense", ex);
      }
    }
    public static void delete(string folder, string name)
    {
      onConsole?.Invoke($"SOLNOTECLicenseFiles::delete - {folder} {name}");

      try
      {
        Support.SOLNOTECFile.Delete(folder, name);
      }
      catch (Exception ex)
      {
        onException?.Invoke($"SOLNOTECLicenseFiles::delete", ex);
      }
    }

    public static SkuKey parse(string name)
    {
      onConsole?.Invoke($"SOLNOTECLicenseFiles::parse {name}");

      var p = (name ?? string.Empty).Split('~');

      // Two to five '~' parts make an entry with the key first and the SKU second, so
      // "AB~SKU1~dev7~1.2" gives key AB, SKU SKU1, id dev7 and version 1.2. Any other count treats
      // the whole name as the SKU, with isEntry false.
      var f = (p.Length >= 2 && p.Length <= 5);

      return new SkuKey
      {
        sku = (f ? p[1] : name ?? string.Empty),
        key = (f ? p[0] : string.Empty),
        id = (f && (p.Length >= 3) ? p[2] : string.Empty),
        version = (f && (p.Length >= 4)? p[3] : string.Empty),
        bundle = (f && (p.Length == 5) ? p[4] : string.Empty),
        isEntry = f
      };
    }
    public static List<SkuKey> list(string folder)
    {
      onConsole?.Invoke($"SOLNOTECLicenseFiles::list {folder}");

      var output = new List<SkuKey>();

      // On a listing failure, the entries collected so far are returned.
      try
      {
        foreach (var x in Support.SOLNOTECFile.List(folder, SOLNOTECLicensePaths.cPattern))
        {
          output.Add(parse(x));
        }
      }
      catch (Exception ex)
      {
        onException?.Invoke($"SOLNOTECLicenseFiles::list", ex);
      }

      return output;
    }

    // SOLNOTEC assembly interrogation

    public static string driverVersion(Assembly assembly)
    {
      onConsole?.Invoke($"SOLNOTECLicenseFiles::driverVersion");

      var m = Regex.Match(resource(assembly), SOLNOTECLicenseText.cVersionPattern);

      return (m.Success ? m.Groups[1].Value : string.Empty);
    }
    public static bool? licenseRequired(Assembly assembly)
    {
      onConsole?.Invoke($"SOLNOTECLicenseFiles::licenseRequired");

      var m = Regex.Match(resource(assembly), SOLNOTECLicenseText.cModulePattern, RegexOptions.IgnoreCase);

      // Null means the configuration has no match for the module pattern; otherwise the result is
      // true only when the value equals cModuleRequired, ignoring case.
      return (m.Success ? (bool?)String.Equals(m.Groups[1].Value, SOLNOTECLicenseText.cModuleRequired, StringComparison.OrdinalIgnoreCase) : null);
    }
    private static string resource(Assembly assembly)
    {
      onConsole?.Invoke($"SOLNOTECLicenseFiles::resource");

      try
      {
        string entry = assembly.GetName().Name + SOLNOTECLicenseText.cConfigurationEntry;

        // The first resource whose name ends with the assembly name plus the configuration entry
        // is read. If none is found or an error occurs, the result is empty, which makes
        // driverVersion empty and licenseRequired null.
        foreach (string resource in assembly.GetManifestResourceNames())
        {
          if (!resource.EndsWith(entry, StringComparison.OrdinalIgnoreCase)) continue;

          using (var ms = assembly.GetManifestResourceStream(resource))
            using (var reader = new System.IO.StreamReader(ms)) return reader.ReadToEnd();
        }
      }
      catch (Exception ex)
      {
        onException?.Invoke($"SOLNOTECLicenseFiles::resource", ex);
      }

      return string.Empty;
    }

    // Support utilities

    public static bool isDevelopment()
    {
      onConsole?.Invoke($"SOLNOTECLicenseFiles::isDevelopment");

      try
      {
        return Support.SOLNOTECFile.Exists(SOLNOTECLicensePaths.cOptions, SOLNOTECLicensePaths.cDevelopment);
      }
      catch (Exception ex)
      {
        onException?.Invoke($"SOLNOTECLicenseFiles::isDevelopment", ex);
      }

      return false;
    }

    public static bool flagExists(string folder, string sku)
    {
      onConsole?.Invoke($"SOLNOTECLicenseFiles::flagExists {folder} {sku}");
      
      try
      {
        if (Support.SOLNOTECFile.Exists(folder, sku)) return true;
        // A development flag in the same folder makes any SKU count as present.
        if (Support.SOLNOTECFile.Exists(folder, SOLNOTECLicensePaths.cDevelopment)) return true;
      }
      catch (Exception ex)
      {
        onException?.Invoke($"SOLNOTECLicenseFiles::flagExists", ex);
      }

      return false;
    }
  }
}
