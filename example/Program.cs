// Does a calling Crestron program's part: the console through the debug switch, the Home OS
// version, the licence folders, the Kumo driver against a cloud, one command and a mode list.
// Usage: CLOUD_URL ACCOUNT PASSWORD UNIT MODE [VER_REPLY]
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Device;

if (args.Length < 5)
{
  Console.WriteLine("usage: CLOUD_URL ACCOUNT PASSWORD UNIT MODE [VER_REPLY]");
  return 2;
}

// Console lines show only while debug is on (its flag file is in the options folder).
using var debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECKumo).Assembly, "Kumo", false);
SOLNOTECLicenseFiles.onConsole = SOLNOTECHomeVersion.onConsole = CPLLCSDKDeviceButtonList.onConsole = debug.Log;
debug.Start();

CrestronConsole.replies["VER"] = args.Length > 5 ? args[5] : string.Empty;
Console.WriteLine($"driver {debug.driverVersion}, Home OS {SOLNOTECHomeVersion.version()}");

SOLNOTECLicenseFiles.ensureDirs();
foreach (var folder in new[] { SOLNOTECLicensePaths.cSKUregister, SOLNOTECLicensePaths.cSKUrequired, SOLNOTECLicensePaths.cOptions })
  Console.WriteLine($"{folder}: [{string.Join(", ", SOLNOTECLicenseFiles.list(folder).Select(x => x.sku))}]");

string show(CPLLCHVACDevice d) => $"{d.Name} ({d.ID}): {d.currentMode}, room {d.currentTemp}, heat {d.heat.value}, cool {d.cool.value}, fan {d.currentFanMode}";

using var kumo = new SOLNOTECKumo { apiUrl = args[0], socketUrl = args[0] };
kumo.setConsole(debug.Log);
kumo.onAdd = d => Console.WriteLine($"added   {show(d)}");
kumo.onUpdate = d => Console.WriteLine($"updated {show(d)}");
kumo.onInvalidLogin = () => Console.WriteLine("sign-in refused: wrong account or password");

if (!kumo.Link(args[1], args[2]))
{
  Console.WriteLine("not linked");
  return 1;
}

var unit = kumo.Devices.Values.FirstOrDefault(d => d.Name == args[3]);
if (unit == null)
{
  Console.WriteLine($"no unit named {args[3]}");
  return 1;
}

unit.sendModeCommand(args[4]);
kumo.Poll();

var list = new CPLLCSDKDeviceListInterlock(new Owner(), new SOLNOTECListButtonsDevice { Name = unit.Name }, "mode");
list.setMode(unit.currentMode);
Console.WriteLine($"{unit.Name} mode list: {list.Current}");
return 0;

class Owner : ICPLLCOwner { }
