/*
 * Drives a three-button interlock list through cool, heat and cool again. It checks that
 * construction reports an uninitialised list on the shared onConsole, that no mode shows at first,
 * and that each mode set becomes Current.
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Xunit;

namespace SOLNOTEC.Tests
{
  public class InterlockTests
  {
    private class Owner : ICPLLCOwner { }

    [Fact]
    public void HoldsOneModeAtATime()
    {
      var lines = new List<string>();
      CPLLCSDKDeviceButtonList.onConsole = lines.Add;
      var list = new CPLLCSDKDeviceListInterlock(new Owner(), new SOLNOTECListButtonsDevice { Name = "Living Room" }, "mode", 3);

      Assert.Contains(lines, x => x.Contains("list is not initialized"));
      Assert.Equal("", list.Current);
      foreach (var mode in new[] { "cool", "heat", "cool" })
      {
        list.setMode(mode);
        Assert.Equal(mode, list.Current);
      }
    }
  }
}
