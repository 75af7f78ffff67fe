/*
 * Runs a background loop that finds VRChat's OSCQuery service over mDNS, then polls its avatar
 * JSON tree every 2 s. Each poll yields the writable /avatar/parameters/ paths and the current
 * avatar id. The name comes from a matching JSON file under the local VRChat OSC folder. Snapshots
 * are raised through SnapshotChanged only when their contents differ. Any failure clears the
 * cached endpoint, so the next pass rediscovers it after a 3 s wait. DisposeAsync cancels the loop
 * and waits for it to finish.
 */
using System.Net;
using System.Text.Json;
using FakeDilation.Models;
using Zeroconf;

namespace FakeDilation.Services;

public sealed class OscQueryDiscoveryService : IOscQueryDiscoveryService, IAsyncDisposable
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(3) };
    private CancellationTokenSource? _cts;
    private Task? _worker;
    private Uri? _avatarEndpoint;
    public event EventHandler<OscQuerySnapshot>? SnapshotChanged;
    public OscQuerySnapshot Snapshot { get; private set; } = OscQuerySnapshot.Disconnected("Searching for VRChat OSCQuery…");

    public void Start(CancellationToken cancellationToken)
    {
        // A second call is ignored while a worker exists, even if it passes another token.
        if (_worker is not null) return;
        // Linked so that either the caller's token or DisposeAsync stops the loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _worker = Task.Run(() => RunAsync(_cts.Token));
    }

    private async Task RunAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Discovery runs only when no endpoint is cached; the catch below resets it, so a
                // failed poll forces a new mDNS search.
                _avatarEndpoint ??= await DiscoverVrChatAsync(token).ConfigureAwait(false);
                if (_avatarEndpoint is null)
                {
                    Publish(OscQuerySnapshot.Disconnected("VRChat OSCQuery not found. Ensure OSC is enabled."));
                    await Task.Delay(TimeSpan.FromSeconds(3), token).ConfigureAwait(false);
                    continue;
                }
                using var response = await _http.GetAsync(_avatarEndpoint, token).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                using var document = await JsonDocument.ParseAsync(stream, cancellationToken: token).ConfigureAwait(false);
                Publish(Parse(document.RootElement));
                await Task.Delay(TimeSpan.FromSeconds(2), token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _avatarEndpoint = null;
                Publish(OscQuerySnapshot.Disconnected($"OSCQuery reconnecting: {ex.Message}"));
                // The back-off delay itself throws when cancelled, which is why it needs its own
                // catch.
                try { await Task.Delay(TimeSpan.FromSeconds(3), token).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
            }
        }
    }

    private static async Task<Uri?> DiscoverVrChatAsync(CancellationToken token)
    {
        var hosts = await ZeroconfResolver.ResolveAsync("_oscjson._tcp.local.", TimeSpan.FromSeconds(2), 1, 2000, cancellationToken: token).ConfigureAwait(false);
        foreach (var host in hosts)
            foreach (var service in host.Services.Values)
                if ((host.DisplayName + " " + service.Name).Contains("VRChat", StringComparison.OrdinalIgnoreCase) && host.IPAddress is { } address && !string.IsNullOrWhiteSpace(address))
                    return new UriBuilder(Uri.UriSchemeHttp, address, service.Port, "avatar").Uri;
        return null;
    }

    private static OscQuerySnapshot Parse(JsonElement root)
    {
        // Ordinal, so parameter paths differing only in case stay distinct.
        var set = new HashSet<string>(StringComparer.Ordinal);
        var avatarId = string.Empty;
        // Passed by ref so the recursion can set it; if several /avatar/change nodes exist, the
        // last visited wins.
        Walk(root, set, ref avatarId);
        var name = ResolveAvatarName(avatarId);
        var status = string.IsNullOrWhiteSpace(avatarId) ? $"Avatar detected · {set.Count} writable parameters" : $"{name} · {ShortId(avatarId)} · {set.Count} writable parameters";
        return new OscQuerySnapshot(true, avatarId, name, set, status);
    }

    private static void Walk(JsonElement node, HashSet<string> parameters, ref string avatarId)
    {
        // Arrays and scalars are neither recorded nor descended into.
        if (node.ValueKind != JsonValueKind.Object) return;
        var path = node.TryGetProperty("FULL_PATH", out var fullPath) ? fullPath.GetString() : null;
        // A path is kept when ACCESS is absent, not a number, or has bit 2 set, and only under
        // /avatar/parameters/. ACCESS 3 is kept, while ACCESS 1 is skipped.
        if ((!node.TryGetProperty("ACCESS", out var access) || access.ValueKind != JsonValueKind.Number || (access.GetInt32() & 2) != 0) && path?.StartsWith("/avatar/parameters/", StringComparison.Ordinal) == true)
            parameters.Add(path);
        // The id is the first VALUE element, and only when it is a string.
        if (path == "/avatar/change" && node.TryGetProperty("VALUE", out var value) && value.ValueKind == JsonValueKind.Array && value.EnumerateArray().FirstOrDefault() is { ValueKind: JsonValueKind.String } id)
            avatarId = id.GetString() ?? string.Empty;
        if (node.TryGetProperty("CONTENTS", out var contents) && contents.ValueKind == JsonValueKind.Object)
            foreach (var child in contents.EnumerateObject()) Walk(child.Value, parameters, ref avatarId);
    }

    /// <summary>
    /// Ids of up to 17 chars are returned whole. A 40-char id becomes its first 12 chars, an
    /// ellipsis and its last 4, 17 chars in all.
    /// </summary>
    private static string ShortId(string id) => id.Length <= 17 ? id : $"{id[..12]}…{id[^4..]}";

    private static string ResolveAvatarName(string avatarId)
    {
        // Same text as the status used for an empty id in Parse.
        if (string.IsNullOrWhiteSpace(avatarId)) return "Avatar detected";
        // Any I/O or JSON error collapses to "Unknown avatar" rather than stopping the poll.
        try
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Goes up from LocalApplicationData to a sibling LocalLow folder, then into
            // VRChat\VRChat\OSC.
            var root = Path.GetFullPath(Path.Combine(local, "..", "LocalLow", "VRChat", "VRChat", "OSC"));
            if (!Directory.Exists(root)) return "Unknown avatar";
            // Searches every subfolder for a file named after the avatar id and takes the first
            // match; only the id's last path segment is used, so the search stays in the OSC folder.
            var file = Directory.EnumerateFiles(root, Path.GetFileName(avatarId) + ".json", SearchOption.AllDirectories).FirstOrDefault();
            if (file is null) return "Unknown avatar";
            using var document = JsonDocument.Parse(File.ReadAllText(file));
            return document.RootElement.TryGetProperty("name", out var name) && !string.IsNullOrWhiteSpace(name.GetString()) ? name.GetString()! : "Unknown avatar";
        }
        catch { return "Unknown avatar"; }
    }

    private void Publish(OscQuerySnapshot snapshot)
    {
        // Record equality compares the set by reference, so a fresh poll with identical contents
        // would look new. The field-wise check with SetEquals suppresses it. The event fires on
        // the worker thread after Snapshot is updated.
        if (Snapshot == snapshot || (Snapshot.Connected == snapshot.Connected && Snapshot.AvatarId == snapshot.AvatarId && Snapshot.AvatarName == snapshot.AvatarName && Snapshot.Status == snapshot.Status && Snapshot.WritableParameters.SetEquals(snapshot.WritableParameters))) return;
        Snapshot = snapshot;
        SnapshotChanged?.Invoke(this, snapshot);
    }

    public async ValueTask DisposeAsync()
    {
        _cts?.Cancel();
        // RunAsync breaks out on cancellation, so this normally completes; the catch guards
        // against a cancellation that escapes.
        if (_worker is not null) try { await _worker.ConfigureAwait(false); } catch (OperationCanceledException) { }
        _cts?.Dispose();
        _http.Dispose();
    }
}

internal static class ReadOnlySetExtensions
{
    /// <summary>
    /// Counts must match and every left item must be found with right's own Contains, so right's
    /// comparer decides.
    /// </summary>
    internal static bool SetEquals<T>(this IReadOnlySet<T> left, IReadOnlySet<T> right) => left.Count == right.Count && left.All(right.Contains);
}
