/*
 * Keeps AppSettings as indented JSON under LocalApplicationData\FakeDilation. Load never throws: a
 * missing, empty-result or unreadable file gives defaults, and numeric fields are clamped into
 * their ranges before use. SaveAsync creates the folder and serializes the settings, then writes
 * through a one-slot gate.
 */
using FakeDilation.Models;
using System.Text.Json;
namespace FakeDilation.Services;

public sealed class SettingsService : ISettingsService
{
    private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FakeDilation", "settings.json");
    // Writes run one at a time, in the order asked: overlapping writes to one file would leave a
    // shorter text followed by a longer one's tail, which Load rejects.
    private readonly SemaphoreSlim _writeGate = new(1, 1);

    public AppSettings Load()
    {
        // Any read or parse failure returns a fresh default instance, discarding every stored
        // value.
        try
        {
            // A missing file, or JSON that deserializes to null, both give defaults.
            var settings = File.Exists(_path) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path)) ?? new AppSettings() : new AppSettings();
            settings.MinBrightness = Math.Clamp(settings.MinBrightness, 0, 1);
            settings.MaxBrightness = Math.Clamp(settings.MaxBrightness, 0, 1);
            if (settings.MinBrightness >= settings.MaxBrightness) { settings.MinBrightness = .05; settings.MaxBrightness = .95; }
            settings.Gamma = Math.Clamp(settings.Gamma, .1, 4);
            // Kept at .01 or above, so smoothing never drops to zero; a stored 0 becomes .01.
            settings.Smoothing = Math.Clamp(settings.Smoothing, .01, 1);
            settings.PupilMax = Math.Clamp(settings.PupilMax, 0, 1);
            settings.MaxChangePerSecond = Math.Clamp(settings.MaxChangePerSecond, 0, 2);
            settings.Deadband = Math.Clamp(settings.Deadband, 0, .5);
            return settings;
        }
        catch { return new AppSettings(); }
    }

    public async Task SaveAsync(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Serialized before waiting on the gate, so the file reflects the settings as they were at
        // call time, not when the write runs.
        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
        await _writeGate.WaitAsync();
        try { await File.WriteAllTextAsync(_path, json); }
        finally { _writeGate.Release(); }
    }
}
