/*
 * Turns a brightness reading into a pupil value through smoothing, range normalization, a gamma
 * curve, optional inversion, a deadband around the midpoint, a ceiling, optional quantization and
 * a rate limit. The instance keeps the smoothed brightness and the last pupil with its time
 * between calls. Process is therefore meant to be called repeatedly on one instance, and Reset
 * makes the next call start fresh.
 */
namespace FakeDilation.Services;

/// <summary>Maps raw scene luminance to a pupil dilation value in [0, 1].</summary>
public sealed class DilationProcessor
{
    private double? _smoothedBrightness;
    private double? _lastPupil;
    private DateTime _lastPupilAt;

    /// <summary>Clears smoothing state.</summary>
    public void Reset()
    {
        _smoothedBrightness = null;
        _lastPupil = null;
        _lastPupilAt = default;
    }

    public (float Brightness, float Pupil) Process(
        double brightness,
        double min,
        double max,
        double gamma,
        double smoothing,
        bool invert,
        double pupilMax = 1,
        double maxChangePerSecond = 0,
        double deadband = 0,
        bool stepped = false)
    {
        brightness = Math.Clamp(brightness, 0, 1);
        smoothing = Math.Clamp(smoothing, 0, 1);
        // This is an exponential moving average: smoothing 0 follows the input, and 1 holds the
        // first value forever. The first call after Reset seeds it directly.
        _smoothedBrightness = _smoothedBrightness is null
            ? brightness
            : (1 - smoothing) * brightness + smoothing * _smoothedBrightness.Value;
        // Example: min 0.2, max 0.6 and smoothed 0.4 give 0.5. The floor on the span avoids
        // dividing by zero when max equals min.
        var normalized = Math.Clamp((_smoothedBrightness.Value - min) / Math.Max(0.0001, max - min), 0, 1);
        // Brighter scenes give a smaller pupil: normalized 0.5 with gamma 2 gives 1 − 0.25 = 0.75.
        var pupil = 1 - Math.Pow(normalized, Math.Max(0.01, gamma));
        if (invert)
            pupil = 1 - pupil;
        pupil = Math.Clamp(pupil, 0, 1);
        deadband = Math.Clamp(deadband, 0, 0.5);
        // With deadband 0.1, any pupil in [0.4, 0.6] snaps to exactly 0.5.
        if (Math.Abs(pupil - 0.5) <= deadband)
            pupil = 0.5;
        pupilMax = Math.Clamp(pupilMax, 0, 1);
        pupil = Math.Clamp(pupil, 0, pupilMax);
        if (stepped)
            pupil = Math.Min(pupilMax, Math.Round(pupil * 15) / 15);

        var now = DateTime.UtcNow;
        if (_lastPupil is { } previous && maxChangePerSecond > 0)
        {
            // The limit is in pupil units per second: 2 per second over 0.05 s allows a change of
            // 0.1 from the previous output. The first call after Reset has no limit.
            var elapsed = Math.Max(0, (now - _lastPupilAt).TotalSeconds);
            var limit = maxChangePerSecond * elapsed;
            pupil = Math.Clamp(pupil, previous - limit, previous + limit);
        }
        _lastPupil = pupil;
        _lastPupilAt = now;
        return ((float)_smoothedBrightness.Value, (float)Math.Clamp(pupil, 0, 1));
    }
}
