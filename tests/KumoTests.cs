/*
 * Runs the Kumo driver against a local Node server, which is started once for the test class and
 * whose address is read from its output. The tests check the units that Link adds, refused
 * passwords and refresh tokens, commands that persist for a later link, a change pushed from one
 * driver to another, Fahrenheit set points, and which status replies count as changes.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
  /// <summary>
  /// The stub cloud (stubs/kumo-cloud) on a free port of 127.0.0.1, for the tests of one class.
  /// </summary>
  public sealed class StubCloud : IDisposable
  {
    public readonly string url;
    private readonly Process process;

    public StubCloud()
    {
      // Climbs from the build output folder until the server folder appears; at the root
      // GetDirectoryName returns null and Path.Combine then throws, so a missing folder ends in an
      // exception rather than an endless loop.
      var root = AppContext.BaseDirectory;
      while (!Directory.Exists(Path.Combine(root, "stubs", "kumo-cloud"))) root = Path.GetDirectoryName(root);

      // Port 0 lets the server pick a free port, and output is redirected so that its address can
      // be read.
      process = Process.Start(new ProcessStartInfo("node", "server.js 0 data.json")
      {
        WorkingDirectory = Path.Combine(root, "stubs", "kumo-cloud"),
        RedirectStandardOutput = true
      });
      // Takes the second space-separated word of the first output line and adds a slash so
      // relative paths resolve under it. The remaining output is drained in the background, so the
      // server does not block on a full pipe.
      url = process.StandardOutput.ReadLine().Split(' ')[1] + "/";
      System.Threading.Tasks.Task.Run(() => process.StandardOutput.ReadToEnd());
    }
    public void Dispose() => process.Kill();
  }

  public class KumoTests : IClassFixture<StubCloud>
  {
    private const string home = "home@example.com";
    private readonly StubCloud cloud;

    public KumoTests(StubCloud cloud) => this.cloud = cloud;

    private SOLNOTECKumo driver() => new SOLNOTECKumo { apiUrl = cloud.url, socketUrl = cloud.url };

    private static KumoHVAC unit(SOLNOTECKumo kumo, string serial)
    {
      lock (kumo.Devices) return kumo.Devices[serial];
    }

    [Fact]
    public void LinkAddsEveryUnitOfEverySite()
    {
      var added = new ConcurrentQueue<CPLLCHVACDevice>();
      using (var kumo = driver())
      {
        kumo.onAdd = added.Enqueue;
        Assert.True(kumo.Link(home, "secret1"));
        Assert.True(kumo.isLinked && kumo.isCentigrade);
        Assert.Equal(new[] { "Bedroom", "Cabin", "Living Room" }, added.Select(x => x.Name).OrderBy(x => x));

        var living = unit(kumo, "LR001");
        Assert.Equal(new[] { "off", "cool", "heat", "auto", "dry", "fan_only" }, living.modes.Keys);
        Assert.Equal("Swing", living.swingModes.Keys.Last());
        Assert.Equal((10, 31, 0.5, 21), (living.heat.min, living.heat.max, living.heat.step, living.heat.value));
        Assert.Equal(("heat", "heat", 21.5), (living.acMode, living.currentMode, living.currentTemp));
        Assert.DoesNotContain("heat", unit(kumo, "CB003").modes.Keys);
        Assert.False(unit(kumo, "BR002").hasSwing);

        // A wrong password fails even after an earlier success, and it leaves the driver unlinked.
        Assert.False(kumo.Link(home, "wrong"));
        Assert.False(kumo.isLinked);
      }
    }

    [Fact]
    public void WrongPasswordIsRefusedThenBlocked()
    {
      var refused = 0;
      var errors = new ConcurrentQueue<string>();
      using (var kumo = driver())
      {
        kumo.onInvalidLogin = () => refused++;
        kumo.onError = errors.Enqueue;
        Assert.False(kumo.Link(home, "wrong"));
        Assert.Equal(1, refused);

        // The second wrong attempt does not raise onInvalidLogin again; it reports exactly one
        // error instead.
        errors.Clear();
        Assert.False(kumo.Link(home, "wrong"));
        Assert.Equal(1, refused);
        Assert.Equal(new[] { "956646960" }, errors);
      }
    }

    [Fact]
    public void RefreshTokenSignsInWithoutPassword()
    {
      string token = null;
      using (var first = driver())
      {
        // The token from the first link lets a second driver link with the wrong password and
        // still load all three units.
        first.onToken = x => token = x;
        Assert.True(first.Link(home, "secret1"));
      }
      using (var second = driver())
      {
        Assert.True(second.Link(home, "not the password", token));
        Assert.Equal(3, second.Devices.Count);
      }
    }

    [Fact]
    public void CommandsReachTheCloud()
    {
      using (var kumo = driver())
      {
        Assert.True(kumo.Link(home, "secret1"));
        unit(kumo, "BR002").sendModeCommand("cool");
        unit(kumo, "BR002").setCoolTemp(22);
        // A command with an unknown key is refused, and a driver that links afterwards sees the
        // mode and cool set point sent earlier.
        Assert.False(kumo.sendCommand(unit(kumo, "BR002"), new JObject { ["unknown"] = 1 }));
      }
      using (var again = driver())
      {
        Assert.True(again.Link(home, "secret1"));
        var bedroom = unit(again, "BR002");
        Assert.Equal((true, "cool", 22.0, 19.0), (bedroom.isOn, bedroom.currentMode, bedroom.cool.value, bedroom.heat.value));
      }
    }

    [Fact]
    public void PushedStatusRaisesOnUpdate()
    {
      var updates = new BlockingCollection<CPLLCHVACDevice>();
      using (var watcher = driver())
      using (var other = driver())
      {
        Assert.True(watcher.Link(home, "secret1"));
        var cabin = unit(watcher, "CB003");
        // Waits up to ten seconds, in 100 ms steps, for the firmware version to arrive before
        // onUpdate is watched.
        for (var i = 0; i < 100 && cabin.FirmwareVersion != "01.09.02"; i++) System.Threading.Thread.Sleep(100);
        Assert.Equal("01.09.02", cabin.FirmwareVersion);

        watcher.onUpdate = updates.Add;
        Assert.True(other.Link(home, "secret1"));
        unit(other, "CB003").sendFanCommand(KumoHVAC.cQuiet);

        // A fan command sent by the second driver must come back within ten seconds as an update
        // of the watcher's own cabin object.
        Assert.True(updates.TryTake(out var updated, 10000));
        Assert.Same(cabin, updated);
        Assert.Equal(KumoHVAC.cQuiet, cabin.currentFanMode);
      }
    }

    [Fact]
    public void FahrenheitAccountShowsConvertedSetPoints()
    {
      using (var kumo = driver())
      {
        Assert.True(kumo.Link("cottage@example.com", "secret2"));
        var den = unit(kumo, "DN004");
        Assert.False(kumo.isCentigrade || den.isCentigrade);
        Assert.Equal((68, 75, 61, 82, 1), (den.heat.value, den.cool.value, den.heat.min, den.heat.max, den.heat.step));
      }
    }

    [Fact]
    public void RoomTemperatureAloneIsAChange()
    {
      // With null collaborators, apiStatus counts a first room temperature and a new one as
      // changes, but not a repeat of the same value.
      var unit = new KumoHVAC(null, "X1", "Hall", null, null, null, true);
      Assert.True(unit.apiStatus(new JObject { ["roomTemp"] = 20.0 }));
      Assert.True(unit.apiStatus(new JObject { ["roomTemp"] = 20.5 }));
      Assert.False(unit.apiStatus(new JObject { ["roomTemp"] = 20.5 }));
    }
  }
}
