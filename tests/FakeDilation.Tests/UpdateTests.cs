/*
 * Tests for the update checker and installer download, run against a small HTTP server on a
 * loopback port that serves byte arrays from an in-memory path map. Each test writes a manifest
 * into that map and points the coordinator's environment variable at it, then checks versions or
 * downloads an installer. The serve loop reads the `_files` map that the tests write. The
 * constructor starts the server and loop, and Dispose clears the variable and closes the listener.
 */
using System.Net;
using System.Net.Sockets;
using FakeDilation.Services;
using Xunit;

namespace FakeDilation.Tests;

public sealed class UpdateTests : IDisposable
{
    private readonly HttpListener _server = new();
    private readonly Dictionary<string, byte[]> _files = new();
    private readonly string _root;

    public UpdateTests()
    {
        // Binding to port 0 lets the OS pick a free port, which is then released so the
        // HttpListener can claim the same URL.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _server.Prefixes.Add(_root);
        _server.Start();
        // The serve loop runs unawaited and ends once Close makes GetContextAsync throw.
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (_server.IsListening)
        {
            HttpListenerContext context;
            try { context = await _server.GetContextAsync(); }
            catch (Exception) { return; }
            // Disposing the response sends it, which is also how a 404 goes out on `continue`.
            using var response = context.Response;
            if (!_files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
            {
                response.StatusCode = 404;
                continue;
            }
            response.ContentLength64 = body.Length;
            await response.OutputStream.WriteAsync(body);
        }
    }

    private UpdateCoordinator CoordinatorFor(string manifest)
    {
        _files["/update.json"] = System.Text.Encoding.UTF8.GetBytes(manifest);
        // Each call replaces the served manifest, so only the latest manifest applies to the new
        // coordinator.
        Environment.SetEnvironmentVariable(UpdateCoordinator.ManifestVariable, _root + "update.json");
        return new UpdateCoordinator();
    }

    private sealed class ProgressLog : IProgress<UpdateDownloadProgress>
    {
        public List<UpdateDownloadProgress> Reports { get; } = [];

        public void Report(UpdateDownloadProgress value) => Reports.Add(value);
    }

    [Fact]
    public async Task Updates_AManifestOnThisMachineOffersANewerVersion_AndTheInstallerDownloadsWithProgress()
    {
        var updates = CoordinatorFor("""{ "version": "v2.1.0", "downloadUrl": "https://downloads.invalid/setup.exe", "releaseNotes": " Faster. " }""");
        var changes = 0;
        updates.StateChanged += (_, _) => changes++;

        await updates.CheckAsync(new Version(1, 4, 0));
        Assert.True(updates.IsUpdateAvailable);
        // The manifest's "v2.1.0" must parse as 2.1.0 and " Faster. " must come back trimmed.
        Assert.Equal((new Version(2, 1, 0), "Faster.", false), (updates.Result!.LatestVersion, updates.Result.ReleaseNotes, updates.CheckFailed));

        await updates.CheckAsync(new Version(3, 0, 0));
        Assert.False(updates.IsUpdateAvailable);
        // Each of the two checks must raise StateChanged exactly once.
        Assert.Equal(2, changes);

        // The 300,000 random bytes make a payload large enough to expect more than two progress
        // reports, ending at (300000, 300000).
        var installer = new byte[300_000];
        Random.Shared.NextBytes(installer);
        _files["/setup.exe"] = installer;
        var progress = new ProgressLog();
        var path = await UpdateInstaller.DownloadAsync(new Uri(_root + "setup.exe"), new Version(2, 1, 0), progress);
        Assert.Equal(installer, await File.ReadAllBytesAsync(path));
        Assert.Equal(new UpdateDownloadProgress(installer.Length, installer.Length), progress.Reports[^1]);
        Assert.True(progress.Reports.Count > 2);
    }

    [Fact]
    public async Task Updates_ABadManifestFailsTheCheck_WithoutOfferingAnUpdate()
    {
        // The first manifest has a plain-http download URL and the second has an unparseable
        // version; both must fail the check.
        foreach (var manifest in new[]
        {
            """{ "version": "2.0.0", "downloadUrl": "http://downloads.invalid/setup.exe" }""",
            """{ "version": "two", "downloadUrl": "https://downloads.invalid/setup.exe" }""",
        })
        {
            var updates = CoordinatorFor(manifest);
            await updates.CheckAsync(new Version(1, 0, 0));
            Assert.True(updates.CheckFailed);
            Assert.Null(updates.Result);
            Assert.False(updates.IsUpdateAvailable);
        }
    }

    public void Dispose()
    {
        // Clearing the variable stops the manifest URL from leaking into other tests.
        Environment.SetEnvironmentVariable(UpdateCoordinator.ManifestVariable, null);
        _server.Close();
    }
}
