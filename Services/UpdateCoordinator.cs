using FakeDilation.Core.Services;

namespace FakeDilation.Services;

/// <summary>
/// Holds the outcome of the latest update check for every page that shows it.
/// </summary>
public sealed class UpdateCoordinator
{
    /// <summary>
    /// Points the check at another manifest, such as one served on this machine.
    /// </summary>
    public const string ManifestVariable = "FAKEDILATION_UPDATE_MANIFEST";

    private readonly UpdateService _service = new();
    private readonly Uri _manifestUri = Environment.GetEnvironmentVariable(ManifestVariable) is { Length: > 0 } manifest
        ? new Uri(manifest)
        : UpdateService.DefaultManifestUri;

    public event EventHandler? StateChanged;

    public UpdateCheckResult? Result { get; private set; }

    public bool CheckFailed { get; private set; }

    public bool IsUpdateAvailable => Result?.IsUpdateAvailable == true;

    /// <summary>
    /// Never throws: a failed check clears the result and sets CheckFailed.
    /// </summary>
    public async Task CheckAsync(Version currentVersion)
    {
        try
        {
            Result = await _service.CheckAsync(currentVersion, _manifestUri);
            CheckFailed = false;
        }
        catch (Exception)
        {
            Result = null;
            CheckFailed = true;
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
