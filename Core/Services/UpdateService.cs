/*
 * Downloads a JSON update manifest and checks its version and download link. It then compares that
 * version with the caller's to report whether a newer release exists. CheckAsync is the only entry
 * point: UpdateManifest is the shape it deserializes into, and UpdateCheckResult carries the
 * outcome back.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace FakeDilation.Core.Services;

public sealed class UpdateService
{
    public static readonly Uri DefaultManifestUri = new("https://updates.example/faketrack/update.json");
    private readonly HttpClient _httpClient;

    public UpdateService(HttpClient? httpClient = null)
    {
        // A caller-supplied client is used as given, and only the fallback client gets the
        // ten-second timeout.
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    public async Task<UpdateCheckResult> CheckAsync(
        Version currentVersion,
        Uri? manifestUri = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(currentVersion);
        var manifest = await _httpClient.GetFromJsonAsync<UpdateManifest>(
            manifestUri ?? DefaultManifestUri, cancellationToken);
        // A leading "v" or "V" is stripped, so "v1.4.0" parses as 1.4.0. A null manifest, a null
        // version or unparsable text all end in InvalidDataException.
        if (manifest is null || !Version.TryParse(manifest.Version?.TrimStart('v', 'V'), out var latestVersion))
            throw new InvalidDataException("The update manifest does not contain a valid version.");
        // Only absolute https links pass; an http or relative URL throws instead of being
        // returned.
        if (!Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out var downloadUri)
            || downloadUri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("The update manifest does not contain a secure download URL.");

        // Availability is a strict greater-than, so equal versions report no update.
        return new UpdateCheckResult(
            currentVersion,
            latestVersion,
            latestVersion > currentVersion,
            downloadUri,
            manifest.ReleaseNotes?.Trim());
    }
}

public sealed record UpdateCheckResult(
    Version CurrentVersion,
    Version LatestVersion,
    bool IsUpdateAvailable,
    Uri DownloadUri,
    string? ReleaseNotes);

public sealed class UpdateManifest
{
    [JsonPropertyName("version")]
    public string? Version { get; init; }

    [JsonPropertyName("downloadUrl")]
    public string? DownloadUrl { get; init; }

    [JsonPropertyName("releaseNotes")]
    public string? ReleaseNotes { get; init; }
}
