/*
 * Tests licence file names, flag files in folders, the driver's configuration, the debug switch
 * and the Home OS version that is parsed from the console's VER reply.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Crestron.SimplSharp;
using SOLNOTEC.License;
using Xunit;

namespace SOLNOTEC.Tests
{
  // One class, so the tests that use the shared options folder never run at the same time.
  public class LicenseTests
  {
    private static readonly System.Reflection.Assembly driver = typeof(SOLNOTECLicenseFiles).Assembly;

    [Fact]
    public void EntryNamesParseBack()
    {
      // The name built by entryName parses back with the key upper-cased, the space dropped from
      // the id and the leading v dropped from the version.
      var bundle = SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.entryName("sku1", "ab-12", "unit 7", "v1.2", "PRO"));
      Assert.Equal(new[] { "sku1", "AB-12", "unit7", "1.2", "PRO" }, new[] { bundle.sku, bundle.key, bundle.id, bundle.version, bundle.bundle });
      Assert.Equal("PRO", SOLNOTECLicenseFiles.bundleOfSku(SOLNOTECLicenseFiles.bundleSku("PRO")));
      // An unknown bundle name gives an empty bundle SKU.
      Assert.Equal("", SOLNOTECLicenseFiles.bundleSku("NONE"));

      var free = SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.freeName("sku2", "id3"));
      Assert.True(SOLNOTECLicenseFiles.isFree(free));
      Assert.Equal(("sku2", "id3"), (free.sku, free.id));
      Assert.False(SOLNOTECLicenseFiles.isFree(SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.siteName("ABC"))));

      // A key such as "not hex" comes back as the developer key.
      Assert.Equal(SOLNOTECLicenseText.cDeveloper, SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.entryName("sku3", "not hex")).key);
      // A name that entryName did not build is not an entry; as the "other" flag below shows, its
      // sku is the whole name.
      Assert.False(SOLNOTECLicenseFiles.parse("plain").isEntry);
    }

    [Fact]
    public void FolderFlagsAndDevelopmentFlag()
    {
      var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(folder);
      var name = SOLNOTECLicenseFiles.entryName("sku1", "ABC");

      SOLNOTECLicenseFiles.writeFlag(folder, name);
      SOLNOTECLicenseFiles.writeFlag(folder, "other");
      Assert.True(SOLNOTECLicenseFiles.flagExists(folder, name));
      // Sorting makes the check independent of the order in which the file system lists the files.
      Assert.Equal(new[] { "sku1", "other" }, SOLNOTECLicenseFiles.list(folder).Select(x => x.sku).OrderByDescending(x => x));

      SOLNOTECLicenseFiles.delete(folder, name);
      Assert.False(SOLNOTECLicenseFiles.flagExists(folder, name));
      SOLNOTECLicenseFiles.writeFlag(folder, SOLNOTECLicensePaths.cDevelopment);
      // Once the development flag is in the folder, flagExists reports true even for the deleted
      // name.
      Assert.True(SOLNOTECLicenseFiles.flagExists(folder, name));

      SOLNOTECLicenseFiles.clearFolder(folder);
      Assert.Empty(SOLNOTECLicenseFiles.list(folder));

      // The shared options folder is emptied before and after, so a development flag left behind
      // by another run cannot decide the result.
      SOLNOTECLicenseFiles.ensureDirs();
      SOLNOTECLicenseFiles.clearFolder(SOLNOTECLicensePaths.cOptions);
      Assert.False(SOLNOTECLicenseFiles.isDevelopment());
      SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cOptions, SOLNOTECLicensePaths.cDevelopment);
      Assert.True(SOLNOTECLicenseFiles.isDevelopment());
      SOLNOTECLicenseFiles.clearFolder(SOLNOTECLicensePaths.cOptions);
    }

    [Fact]
    public void DriverConfiguration()
    {
      Assert.Equal("1.0.0", SOLNOTECLicenseFiles.driverVersion(driver));
      Assert.True(SOLNOTECLicenseFiles.licenseRequired(driver));
      // An assembly without the driver configuration entry gives null rather than false.
      Assert.Null(SOLNOTECLicenseFiles.licenseRequired(typeof(LicenseTests).Assembly));
    }

    [Fact]
    public void DebugSwitchFollowsItsFlagFile()
    {
      SOLNOTECLicenseFiles.ensureDirs();
      var changes = new System.Collections.Concurrent.BlockingCollection<bool>();
      var lines = new System.Collections.Concurrent.ConcurrentQueue<string>();
      using (var debug = new SOLNOTECDebugSwitch(driver, "Kumo", false) { onChanged = changes.Add })
      {
        debug.Start();
        // Logged before the flag file exists, so it must not appear in the lines collected at the
        // end.
        debug.Log("hidden");
        Assert.Equal("1.0.0", debug.driverVersion);

        // The flag file is named after the driver assembly, and each change is given up to five
        // seconds to be noticed.
        SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cOptions, driver.GetName().Name);
        Assert.True(changes.TryTake(out var on, 5000) && on && debug.isOn);
        // displayMessage is set only after the switch turns on, so "shown" is the only line
        // captured.
        debug.Logger.displayMessage = lines.Enqueue;
        debug.Log("shown");

        SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cOptions, driver.GetName().Name);
        Assert.True(changes.TryTake(out var off, 5000) && !off && !debug.isOn);
      }
      Assert.Equal(new[] { "shown" }, lines);
    }

    [Fact]
    public void HomeVersionFromVerReply()
    {
      // Replies are written under the same lock that the console reads them with, because the
      // table is static and shared.
      lock (CrestronConsole.replies) CrestronConsole.replies["VER"] = "CP4 Cntrl Eng [v2.8000.00037] Home OS 3.12.0.1-7";

      Assert.Equal("3.12.0.1-7", SOLNOTECHomeVersion.version());
      Assert.True(SOLNOTECHomeVersion.atLeast(3, 12));
      Assert.False(SOLNOTECHomeVersion.atLeast(3, 13));
      Assert.False(SOLNOTECHomeVersion.atLeast(4, 0, true));

      // A found version is cached for good, so the cache is cleared to try the first pattern.
      typeof(SOLNOTECHomeVersion).GetField("_versionString", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, string.Empty);
      lock (CrestronConsole.replies) CrestronConsole.replies["VER"] = "CP4 Cntrl Eng [v2.8000.00037] Home OS 3.11.4.2";
      Assert.Equal("3.11.4.2", SOLNOTECHomeVersion.version());
      Assert.False(SOLNOTECHomeVersion.atLeast(3, 12));
    }
  }
}
