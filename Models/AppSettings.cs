/*
 * Holds the user-editable options with their defaults. SettingsService serializes it as JSON, and
 * on load clamps several numeric fields and resets the brightness pair if it is out of order.
 */
namespace FakeDilation.Models;

public sealed class AppSettings
{
    public string OscHost { get; set; } = "127.0.0.1";
    public int OscPort { get; set; } = 9000;
    public bool MinimizeToTray { get; set; }
    public string ParameterPrefix { get; set; } = "FT";
    public int UpdateIntervalMs { get; set; } = 250;
    /// <summary>
    /// Load clamps both brightness bounds to 0–1 and resets them to .05 and .95 when min is not
    /// below max, e.g. a stored 0.9 and 0.2 become 0.05 and 0.95.
    /// </summary>
    public double MinBrightness { get; set; } = 0.05;
    public double MaxBrightness { get; set; } = 0.95;
    public double Gamma { get; set; } = 1.0;
    public double Smoothing { get; set; } = 0.35;
    public double PupilMax { get; set; } = 1.0;
    public double ChangeThreshold { get; set; } = 0.005;
    public bool KeepAlive { get; set; } = true;
    public int KeepAliveSeconds { get; set; } = 5;
    public bool SendDilation { get; set; } = true;
    public List<ResponsePreset> ResponsePresets { get; set; } = [];
    public bool UseResonite { get; set; }
    public string ResoniteOscBasePath { get; set; } = "/FakeDilation";
    public bool UseChilloutVr { get; set; }
    /// <summary>
    /// Both default to zero. Load clamps this one to 0–2 and Deadband to 0–0.5.
    /// </summary>
    public double MaxChangePerSecond { get; set; } = 0.00;
    public double Deadband { get; set; } = 0.00;
    public bool SteppedOutput { get; set; }
    public bool Invert { get; set; }
    public bool SendDiameter { get; set; } = true;
    public bool SendLeft { get; set; } = true;
    public bool SendRight { get; set; } = true;
    public double LeftOffset { get; set; } = 0;
    public double RightOffset { get; set; } = 0;
}
