/*
 * Holds the state of one HVAC unit as the calling program reads it, which a derived class fills
 * through the protected setters, the three mode dictionaries and the three ranges. The calling
 * program reads these members and calls the abstract send and set methods, which only a derived
 * class implements. hasSwing is worked out from swingModes, so filling that dictionary is what
 * turns swing on.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
  /// <summary>
  /// One HVAC unit as the calling program shows it: identity, capabilities, present state, the
  /// modes it offers (display name to API value) and its set-point ranges in the display unit.
  /// </summary>
  public abstract class CPLLCHVACDevice
  {
    public class Range
    {
      /// <summary>
      /// min, max and step bound a set point and value holds the present one, all in the unit that
      /// isCentigrade names.
      /// </summary>
      public double min, max, step, value;
    }

    public Action<string> onConsole;
    public Action<string, Exception> onException;

    public string ID { get; protected set; } = string.Empty;
    public string SerialNumber { get; protected set; } = string.Empty;
    public string Manufacturer { get; protected set; } = string.Empty;
    public string Model { get; protected set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string FirmwareVersion { get; set; } = string.Empty;

    public bool hasThermostat { get; protected set; }
    public bool hasSync { get; protected set; }
    public bool useSingleSetPoint { get; protected set; }
    public bool hasHumidity { get; protected set; }
    public bool hasCurrentTemp { get; protected set; }
    /// <summary>
    /// True as soon as swingModes holds any entry, so there is no separate flag to keep in step.
    /// </summary>
    public bool hasSwing { get { return swingModes.Count > 0; } }

    /// <summary>
    /// Starts as Celsius until a derived class sets otherwise.
    /// </summary>
    public bool isCentigrade { get; protected set; } = true;
    public bool isOn { get; protected set; }
    public bool isAvailable { get; set; } = true;
    public string acMode { get; protected set; } = string.Empty;
    public string currentMode { get; protected set; } = string.Empty;
    public string currentFanMode { get; protected set; } = string.Empty;
    public string currentSwing { get; protected set; } = string.Empty;
    public double currentTemp { get; protected set; }
    public double humidity { get; protected set; }

    public readonly Dictionary<string, string> modes = new Dictionary<string, string>();
    public readonly Dictionary<string, string> fanModes = new Dictionary<string, string>();
    public readonly Dictionary<string, string> swingModes = new Dictionary<string, string>();

    /// <summary>
    /// The three readonly Range objects are never replaced, so a caller may keep a reference and
    /// still see later changes to their fields.
    /// </summary>
    public readonly Range heat = new Range(), cool = new Range(), auto = new Range();

    public abstract void sendModeCommand(string mode);
    public abstract void sendFanCommand(string command);
    public abstract void sendSwingCommand(string command);
    public abstract void setHeatTemp(double temp);
    public abstract void setCoolTemp(double temp);
    public abstract void setAutoTemp(double temp);
    public abstract void sync();

    /// <summary>
    /// ID then Name, joined by a comma with no space.
    /// </summary>
    public override string ToString() => $"{ID},{Name}";
  }
}
