/*
 * Downloads an update installer into a temp folder named after its version, streaming the body to
 * disk and reporting progress as it goes.
 */
namespace FakeDilation.Services;

public sealed record UpdateDownloadProgress(long ReceivedBytes, long? TotalBytes);

public static class UpdateInstaller
{
    /// <summary>
    /// Downloads the installer into a temporary folder of its own, reporting the bytes received as
    /// they arrive, and returns the file's path.
    /// </summary>
    public static async Task<string> DownloadAsync(Uri uri, Version version, IProgress<UpdateDownloadProgress>? progress)
    {
        // For version 1.2.0 this writes FakeDilation/update-1.2.0/FakeDilation-Setup-1.2.0.exe
        // under the temp path, and File.Create overwrites an earlier download of the same version.
        var folder = Path.Combine(Path.GetTempPath(), "FakeDilation", "update-" + version);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"FakeDilation-Setup-{version}.exe");

        using var http = new HttpClient();
        // ResponseHeadersRead returns once the headers arrive, so the body is read in chunks below
        // instead of being buffered whole in memory.
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // Null when the server sends no Content-Length, and progress then carries only the
        // received count.
        var total = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync();
        await using var target = File.Create(path);
        var buffer = new byte[81920];
        long received = 0;
        int read;
        // A first report of zero bytes lets the listener show the total before any data arrives.
        progress?.Report(new UpdateDownloadProgress(0, total));
        while ((read = await source.ReadAsync(buffer)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read));
            received += read;
            progress?.Report(new UpdateDownloadProgress(received, total));
        }
        return path;
    }
}
