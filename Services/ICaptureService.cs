/*
 * Contract for a capture backend that lists sources and starts and stops periodic capture at an
 * interval that can change while capture runs. Results and problems arrive through its events.
 */
using FakeDilation.Models;

namespace FakeDilation.Services;

public interface ICaptureService : IAsyncDisposable
{
    event EventHandler<float>? BrightnessAvailable;
    event EventHandler? SourceClosed;
    event EventHandler<CaptureDebugFrame>? DebugFrameAvailable;
    event EventHandler<string>? Warning;

    IReadOnlyList<CaptureSource> EnumerateSources(bool useResonite, bool useChilloutVr);
    Task StartAsync(CaptureSource source, int intervalMs, CancellationToken cancellationToken);
    Task StopAsync();
    void SetInterval(int intervalMs);
}
