/*
 * Represents one Kumo Cloud air conditioner as a thermostat device. The constructor reads the
 * installation JSON to fill the mode, fan and vane tables and the setpoint ranges. The shared
 * adapter feeds status payloads to apiStatus and presence reports to apiAvailable. Setpoints, fan
 * speed and vane position are kept in the API's own units and strings, and the display values are
 * derived from them on each status update. Commands map a display key to its API value, build a
 * small JSON payload and hand it to the adapter's sendCommand.
 */
using Crestron.SimplSharp;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using SOLNOTEC.Support;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
  public class KumoHVAC : CPLLCHVACDevice
  {
    /// <summary>
    /// These hold the raw setpoints as the API reports them, which toCorF treats as Celsius, plus
    /// the raw fan and vane strings. apiStatus fills them, and the command methods read them back
    /// to resend setpoints or keep a spread.
    /// </summary>
    public double heatApi { get { return _heat; } internal set { _heat = value; } } public double coolApi { get { return _cool; } internal set { _cool = value; } } public string fanApi { get { return _fan; } internal set { _fan = value; } } public string vaneApi { get { return _vane; } internal set { _vane = value; } }
    public bool dryUsesSetPoint { get; internal set; } = false;

    public const string cSuperQuiet = "Super Quiet";
    public const string cQuiet = "Quiet";
    public const string cLow = "Low";
    public const string cPowerful = "Powerful";
    public const string cSuperPowerful = "Super Powerful";
    public const string cHorizontal = "Horizontal";
    public const string cMidHorizontal = "Mid Horizontal";
    public const string cMidpoint = "Midpoint";
    public const string cMidVertical = "Mid Vertical";
    public const string cVertical = "Vertical";
    public const string cSwing = "Swing";

    internal bool retryRequired() => (DateTime.UtcNow < retryAfter);

    public override string ToString() => $"{base.ToString()},{isOn},{acMode},{heatApi},{coolApi},{fanApi},{vaneApi},{currentTemp},{humidity},{isAvailable}";

    private readonly SOLNOTECKumo adapter;
    internal void setRetryAfter(int seconds) { retryAfter = DateTime.UtcNow.AddSeconds(seconds); }

    /// <summary>
    /// Set once apiAvailable has been called; from then on the payload's online field no longer
    /// changes isAvailable.
    /// </summary>
    private bool manual = false;

    private double _heat = 0;
    private double _cool = 0;
    private string _fan = string.Empty;
    private string _vane = string.Empty;

    private DateTime retryAfter = DateTime.MinValue;

    /// <summary>
    /// Identity fields and isCentigrade are set before setupModes and setupRanges run, because
    /// those log with Name and convert ranges with isCentigrade.
    /// </summary>
    internal KumoHVAC(SOLNOTECKumo adapter, string id, string name, JObject product, JObject profile, JObject installation, bool centigrade)
    {
      this.adapter = adapter;
      ID = id;
      SerialNumber = id;
      Manufacturer = "Mitsubishi";
      Model = (string)profile?["model"] ?? "Kumo Cloud";
      Name = string.IsNullOrEmpty(name) ? id : name;

      isCentigrade = centigrade;

      hasThermostat = true;
      hasSync = true;
      useSingleSetPoint = false;
      hasHumidity = (asDouble(profile?["humidity"])).HasValue || (asDouble(product?["humidity"])).HasValue;
      dryUsesSetPoint = ((bool?)installation?["control_by_zone_temperature"]).GetValueOrDefault();

      setupModes(installation);
      setupRanges(installation);
    }

    // Setup capabilities

    private static readonly Dictionary<double, int> cToF = new Dictionary<double, int>()
    {
      {16, 61},
      {16.5, 62},
      {17.0, 63},
      {17.5, 64},
      {18.0, 65},
      {18.5, 66},
      {19.0, 67},
      {19.5, 67},
      {20.0, 68},
      {20.5, 69},
      {21.0, 69},
      {21.5, 70},
      {22.0, 71},
      {22.5, 72},
      {23.0, 73},
      {23.5, 74},
      {24.0, 75},
      {24.5, 76},
      {25.0, 77},
      {25.5, 78},
      {26.0, 79},
      {26.5, 80}
    };
    /// <summary>
    /// Reverse of cToF for whole Fahrenheit degrees. cToF maps both 19.0 and 19.5 to 67, and both
    /// 20.5 and 21.0 to 69. This table returns 19.5 and 21.0, so 19.0 °C shown as 67 °F is sent
    /// back as 19.5.
    /// </summary>
    private static readonly Dictionary<int, double> fToC = new Dictionary<int, double>()
    {
      {61, 16.0},
      {62, 16.5},
      {63, 17.0},
      {64, 17.5},
      {65, 18.0},
      {66, 18.5},
      {67, 19.5},
      {68, 20.0},
      {69, 21.0},
      {70, 21.5},
      {71, 22.0},
      {72, 22.5},
      {73, 23.0},
      {74, 23.5},
      {75, 24.0},
      {76, 24.5},
      {77, 25.0},
      {78, 25.5},
      {79, 26.0},
      {80, 26.5},
    };

    private static bool asBool(JObject o, string k, bool d) { var t = o?[k]; if (t == null || t.Type != JTokenType.Boolean) return d; return (bool)t; }
    private void setupModes(JObject installation)
    {
      onConsole?.Invoke($"KumoHVAC[{Name}]->setupModes");

      // Missing capability flags default to supported, except vane and swing below, which default
      // to unsupported. Heat and auto are both added only when supports_automode is not false.
      bool hasAutoMode = asBool(installation, "supports_automode", true);

      modes.Add("off", "off");
      modes.Add("cool", "cool");
      if (hasAutoMode) modes.Add("heat", "heat");
      if (hasAutoMode) modes.Add("auto", "auto");
      if (asBool(installation, "supports_dry", true)) modes.Add("dry", "dry");
      if (asBool(installation, "supports_fan", true)) modes.Add("fan_only", "fan");

      if (asBool(installation, "supports_fan_auto", true)) fanModes.Add("Auto", "auto");
      // A missing fan_speeds counts as 5, so Super Quiet is left out only when the installation
      // reports exactly 4 speeds.
      if (((int?)installation?["fan_speeds"]).GetValueOrDefault(5) != 4) fanModes.Add(cSuperQuiet, "superQuiet");
      fanModes.Add(cQuiet, "quiet");
      fanModes.Add(cLow, "low");
      fanModes.Add(cPowerful, "powerful");
      fanModes.Add(cSuperPowerful, "superPowerful");

      if (asBool(installation, "supports_vane", false))
      {
        swingModes.Add("Auto", "auto");
        swingModes.Add(cHorizontal, "horizontal");
        swingModes.Add(cMidHorizontal, "midhorizontal");
        swingModes.Add(cMidpoint, "midpoint");
        swingModes.Add(cMidVertical, "midvertical");
        swingModes.Add(cVertical, "vertical");
        if (asBool(installation, "supports_swing", false)) swingModes.Add(cSwing, "swing");
      }
    }
    private void setupRanges(JObject installation)
    {
      onConsole?.Invoke($"KumoHVAC[{Name}]->setupRanges");

      var temperatureStep = isCentigrade ? 0.5 : 1;

      // Limits come from the installation in Celsius, with defaults of 16–28 for heat and 19–31
      // for cool, and are converted for display. In Fahrenheit the defaults become heat 61–82 and
      // cool 67–88: 16 and 19 are in cToF, while 28 gives 82.4 and 31 gives 87.8 by formula.
      heat.min = toCorF(asDouble(installation?["min_setpoints"]?["heat"]) ?? 16);
      heat.max = toCorF(asDouble(installation?["max_setpoints"]?["heat"]) ?? 28);
      heat.step = temperatureStep;

      cool.min = toCorF(asDouble(installation?["min_setpoints"]?["cool"]) ?? 19);
      cool.max = toCorF(asDouble(installation?["max_setpoints"]?["cool"]) ?? 31);
      cool.step = temperatureStep;

      auto.min = Math.Min(heat.min, cool.min);
      auto.max = Math.Max(heat.max, cool.max);
      auto.step = temperatureStep;
    }
    private static double? asDouble(JToken t)
    {
      if (t == null || (t.Type != JTokenType.Float && t.Type != JTokenType.Integer)) return null;
      return (double)t;
    }

    // Unit conversion helpers

    private static double roundHalf(double d) => Math.Round(d * 2, MidpointRounding.AwayFromZero) / 2;
    /// <summary>
    /// Celsius is rounded to the nearest half degree. For Fahrenheit the half-degree value is
    /// looked up in cToF first, so 21.2 rounds to 21.0 and gives 69. Outside the table the formula
    /// is used, so 30 gives 86.
    /// </summary>
    internal double toCorF(double c)
    {
      if (isCentigrade) return roundHalf(c);
      else if (cToF.TryGetValue(roundHalf(c), out int f)) return f;

      return Math.Round(c * 9 / 5 + 32, MidpointRounding.AwayFromZero);
    }
    /// <summary>
    /// Returns Celsius rounded to a half degree. In Fahrenheit mode the rounded whole degree is
    /// looked up in fToC, so 72 gives 22.5. Outside the table 85 gives 29.44, which rounds to 29.5.
    /// </summary>
    internal double toC(double f)
    {
      if (isCentigrade) return roundHalf(f);
      else if (fToC.TryGetValue((int)Math.Round(f, MidpointRounding.AwayFromZero), out double c)) return c;
      return roundHalf((f - 32) * 5 / 9);
    }

    // Public Commands

    private JObject setTempCommand(double heat, double cool) => new JObject()
    {
      ["spHeat"] = heat,
      ["spCool"] = cool,
    };
    public override void sendModeCommand(string mode)
    {
      onConsole?.Invoke($"KumoHVAC[{Name}]->sendModeCommand: {mode}");

      if (!modes.TryGetValue(mode ?? string.Empty, out string apiMode)) return;
      else if (apiMode == "off")
      {
        adapter.sendCommand(this, new JObject()
        {
          ["power"] = 0,
          ["operationMode"] = "off"
        });
      }
      else
      {
        var payload = setTempCommand(heatApi, coolApi);
        payload["power"] = 1;
        payload["operationMode"] = apiMode;

        adapter.sendCommand(this, payload);
      }
    }

    public override void sendFanCommand(string command)
    {
      onConsole?.Invoke($"KumoHVAC[{Name}]->sendFanCommand: {command}");

      if (!fanModes.TryGetValue(command ?? string.Empty, out string fanSpeed)) return;
      adapter.sendCommand(this, new JObject()
      {
        ["fanSpeed"] = fanSpeed
      });
    }

    public override void sendSwingCommand(string command)
    {
      onConsole?.Invoke($"KumoHVAC[{Name}]->sendSwingCommand: {command}");

      // Without vane support swingModes is empty, so every swing command returns here without
      // sending anything.
      if (!swingModes.TryGetValue(command ?? string.Empty, out string airDirection)) return;
      adapter.sendCommand(this, new JObject()
      {
        ["airDirection"] = airDirection
      });
    }

    public override void setHeatTemp(double temp)
    {
      onConsole?.Invoke($"KumoHVAC[{Name}]->setHeatTemp: {temp}");

      var heat = toC(temp);

      // Keeps cool at or above heat. If the new heat setpoint passes the last reported cool
      // setpoint, both are sent at the new value: with cool at 22, a heat of 75 °F (24.0) sends 24
      // and 24.
      if (coolApi < heat)
      {
        adapter.sendCommand(this, setTempCommand(heat, heat));
      }
      else
      {
        adapter.sendCommand(this, new JObject() { ["spHeat"] = heat });
      }
    }
    public override void setCoolTemp(double temp)
    {
      onConsole?.Invoke($"KumoHVAC[{Name}]->setCoolTemp: {temp}");

      var cool = toC(temp);

      if (heatApi > cool)
      {
        adapter.sendCommand(this, setTempCommand(cool, cool));
      }
      else
      {
        adapter.sendCommand(this, new JObject() { ["spCool"] = cool });
      }
    }

    public override void setAutoTemp(double temp)
    {
      onConsole?.Invoke($"KumoHVAC[{Name}]->setAutoTemp: {temp} in {acMode}");

      // Heat mode > heat temperature
      // Auto mode > keep the spread around the temperature
      // Otherwise > cool temperature

      switch (acMode)
      {
        case "heat":
          setHeatTemp(temp);
          return;

        case "auto":
          // Keeps the current heat-to-cool spread centred on the new temperature, with a negative
          // spread counted as zero. With heat 20 and cool 24 the offset is 2, and 72 °F (22.5)
          // sends 20.5 and 24.5.
          var offset = Math.Max(coolApi - heatApi, 0) / 2;
          var value = toC(temp);
          
          adapter.sendCommand(this, setTempCommand(roundHalf(value - offset), roundHalf(value + offset)));
          return;
      }

      setCoolTemp(temp);
    }

    public override void sync()
    {
      onConsole?.Invoke($"KumoHVAC[{Name}]->sync");

      adapter.Poll();
    }

    // State changes

    private static string displayKey(Dictionary<string, string> dict, string value)
    {
      if (string.IsNullOrEmpty(value)) return string.Empty;
      // Reverse lookup from an API value to its display key, ignoring case. A value with no
      // matching key is returned as is, because FirstOrDefault yields a pair with a null Key; null
      // or empty input gives an empty string.
      return dict.FirstOrDefault(x => x.Value.Equals(value, StringComparison.OrdinalIgnoreCase)).Key ?? value;
    }

    internal bool apiAvailable(string presence)
    {
      onConsole?.Invoke($"KumoHVAC[{Name}]->apiAvailable: {presence}");

      if (string.IsNullOrEmpty(presence)) return false;

      var o = isAvailable;
      manual = true;

      isAvailable = presence.Equals("online", StringComparison.OrdinalIgnoreCase);

      return (o != isAvailable);
    }

    internal bool apiStatus(JObject payload)
    {
      onConsole?.Invoke($"KumoHVAC[{Name}]->apiStatus");
      if (payload == null) return false;

      string temp;
      JToken answer;

      // Snapshot used to detect change; only fields in ToString count.
      string before = ToString();

      // Availability

      answer = payload["online"];
      if (!manual && answer != null && answer.Type == JTokenType.Boolean) isAvailable = (bool)answer;

      // Current temperature

      var currentDouble = asDouble(payload["roomTemp"]);
      if (currentDouble.HasValue)
      {
        hasCurrentTemp = true;
        currentTemp = isCentigrade ? Math.Round(currentDouble.Value, 1) : toCorF(currentDouble.Value);
      }

      // Current humidity

      var humidityDouble = asDouble(payload["humidity"]);
      if (humidityDouble.HasValue) humidity = Math.Round(humidityDouble.Value, 0);

      // Power and operation

      var power = asDouble(payload["power"]);
      temp = (string)payload["operationMode"];

      if (!string.IsNullOrEmpty(temp))
      {
        // Any operation mode starting with auto, such as autoHeat, is stored as auto. An off
        // report leaves acMode at the last running mode, and only isOn turns false.
        if (temp.StartsWith("auto", StringComparison.OrdinalIgnoreCase)) temp = "auto";
        if (temp != "off") acMode = temp;

        // A missing power field counts as on, so only an explicit zero power or an off mode turns
        // the unit off.
        isOn = (temp != "off" && power.GetValueOrDefault(1) != 0);
      }
      else if (power.HasValue)
      {
        isOn = (power.Value != 0 && acMode.Length > 0);
      }

      // Shows the display key of the running mode, so API fan shows as fan_only; while the unit is
      // off the mode shows as off.
      currentMode = isOn ? displayKey(modes, acMode) : "off";

      // API mode temperatures

      var heatDouble = asDouble(payload["spHeat"]);
      var coolDouble = asDouble(payload["spCool"]);

      if (heatDouble.HasValue) heatApi = heatDouble.Value;
      if (coolDouble.HasValue) coolApi = coolDouble.Value;

      // Display values

      heat.value = toCorF(heatApi);
      cool.value = toCorF(coolApi);

      switch (acMode)
      {
        case "heat": auto.value = heat.value; break;
        // In auto the single displayed setpoint is the midpoint of heat and cool, so 20 and 24
        // give 22; modes other than heat and auto follow cool.
        case "auto": auto.value = toCorF((heatApi + coolApi) / 2); break;
        default: auto.value = cool.value; break;
      }

      // Fan setting

      temp = (string)payload["fanSpeed"];
      if (!string.IsNullOrEmpty(temp)) fanApi = temp;

      currentFanMode = displayKey(fanModes, fanApi);

      // Vane setting

      temp = (string)payload["airDirection"];
      if (!string.IsNullOrEmpty(temp)) vaneApi = temp;

      if (hasSwing) currentSwing = displayKey(swingModes, vaneApi);

      // Return true if updated

      return (before != ToString());
    }
  }
}
