/*
 * A named set of response settings tied to one avatar by id and name; text properties default to
 * empty strings, the numbers to zero and the flags to false.
 */
namespace FakeDilation.Models;

/// <summary>
/// Response settings saved for one avatar under a name.
/// </summary>
public sealed class ResponsePreset
{
    public string AvatarId { get; set; } = string.Empty;
    public string AvatarName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public double MinBrightness { get; set; }
    public double MaxBrightness { get; set; }
    public double Gamma { get; set; }
    public double Smoothing { get; set; }
    public double PupilMax { get; set; }
    public double MaxChangePerSecond { get; set; }
    public double Deadband { get; set; }
    public bool SteppedOutput { get; set; }
    public bool Invert { get; set; }
}
