/*
 * Turns debug logging on when the switch is created with atStart, or when either of two file flags
 * in the options folder is set: one named after the assembly and a shared development flag. After
 * construction, Start reads the driver version and begins watching both flags, and each flag
 * change re-evaluates the state. Turning on starts the logger and raises onChanged, while turning
 * off only raises onChanged; Dispose stops the logger.
 */
using System;
using System.Reflection;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
  public class SOLNOTECDebugSwitch : IDisposable
  {
    public Action<bool> onChanged;
    public Action<string, Exception> onException;
    public Action<string> onConsole;

    private bool _isOn = false; public bool isOn { get { return _isOn; } private set { _isOn = value; } }
    private Assembly phAssembly;
    private string phEntry;
    private bool phAtStart = false;
    private Support.SOLNOTECLogger _logger = new Support.SOLNOTECLogger();
    private Support.SOLNOTECFileFlag phDebug;

    private Support.SOLNOTECFileFlag phDevelopment;
    private string _driverVersion = "UNKNOWN"; public string driverVersion { get { return _driverVersion; } private set { _driverVersion = value; } }

    public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
    {
      phAssembly = assembly;
      phEntry = module;
      phAtStart = atStart;

      isOn = atStart;

      if (isOn)
      {
        startLogger();
      }
    }
    public Support.SOLNOTECLogger Logger { get { return _logger; } private set { _logger = value; } }

    public void Dispose()
    {
      onConsole?.Invoke("SOLNOTECDebugSwitch -> Dispose");

      phDebug?.Dispose();
      phDevelopment?.Dispose();
      Logger?.Stop();
    }
    public void Start()
    {
      var assembly = phAssembly.GetName().Name;

      driverVersion = SOLNOTECLicenseFiles.driverVersion(phAssembly);

      // An assembly without a version entry is shown as UNKNOWN.
      if (driverVersion == string.Empty)
        driverVersion = "UNKNOWN";

      onConsole?.Invoke($"SOLNOTECDebugSwitch -> Start: {assembly}");

      if (phAtStart) CrestronConsole.PrintLine($"{phEntry} {driverVersion} -> loaded");

      // The debug flag file is named after the assembly, so each module can be switched
      // separately.
      phDebug = new Support.SOLNOTECFileFlag(SOLNOTECLicensePaths.cOptions, assembly);
      phDevelopment = new Support.SOLNOTECFileFlag(SOLNOTECLicensePaths.cOptions, SOLNOTECLicensePaths.cDevelopment);

      foreach (var x in new Support.SOLNOTECFileFlag[] { phDebug, phDevelopment })
      {
        x.onException = flagException;
        x.onChanged = flagChanged;
        x.Start();
      }
    }
    public void Log(string message)
    {
      Logger.Log(message);
    }

    private void evaluate()
    {
      onConsole?.Invoke("SOLNOTECDebugSwitch -> evaluate");

      // phAtStart never changes after construction, so a switch created with atStart stays on
      // whatever the flags do.
      var o = (phAtStart || (phDebug?.isSet ?? false) || (phDevelopment?.isSet ?? false));

      // Only a real change prints, updates isOn and fires onChanged, so repeated flag events are
      // ignored.
      if (o == isOn) return;

      CrestronConsole.PrintLine($"{phEntry} {driverVersion} -> {(o ? "on" : "off")}");

      isOn = o;
      if (o) startLogger();
      onChanged?.Invoke(o);
    }

    private void startLogger()
    {
      Logger.Start();

      // Logger output goes to the console with the module name as prefix, unless a display handler
      // was already assigned.
      if (Logger.displayMessage == null) Logger.displayMessage = message;
    }
    private void flagException(string message, Exception ex)
    {
      onException?.Invoke(message, ex);
    }
    private void flagChanged(bool value)
    {
      evaluate();
    }
    private void message(string value)
    {
      CrestronConsole.PrintLine($"{phEntry} {value}");
    }
  }
}
