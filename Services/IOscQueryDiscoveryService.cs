/*
 * Exposes the latest OSCQuery snapshot and an event for changes; Start takes a token that can stop
 * it.
 */
using FakeDilation.Models;

namespace FakeDilation.Services;

public interface IOscQueryDiscoveryService : IAsyncDisposable
{
    OscQuerySnapshot Snapshot { get; }
    event EventHandler<OscQuerySnapshot>? SnapshotChanged;
    void Start(CancellationToken cancellationToken);
}
