// Stand-in for the Windows window capture (Windows Graphics Capture and Direct3D 11), which Linux
// lacks; the desktop build compiles it in place of Services/GraphicsCaptureService.cs.
// A game's window is an image file: FAKEDILATION_CAPTURE_DIR holds one PNG per open window, named
// after the target (VRChat.png, Resonite.png, ChilloutVR.png). While capturing, the file is read
// again every interval; when it is gone, the window counts as closed.
using FakeDilation.Models;
using SkiaSharp;

namespace FakeDilation.Services;

public sealed class GraphicsCaptureService : ICaptureService, IAsyncDisposable
{
    public const string FolderVariable = "FAKEDILATION_CAPTURE_DIR";

    /// <summary>
    /// Released when the interval changes, so a waiting capture picks up the new value at once.
    /// </summary>
    private readonly SemaphoreSlim _intervalChanged = new(0, 1);
    private CancellationTokenSource? _cts;
    private Task? _worker;
    private int _intervalMs;

    public event EventHandler<float>? BrightnessAvailable;
    public event EventHandler<CaptureDebugFrame>? DebugFrameAvailable;
    public event EventHandler<string>? Warning;
    public event EventHandler? SourceClosed;

    public IReadOnlyList<CaptureSource> EnumerateSources(bool useResonite = false, bool useChilloutVr = false)
    {
        var name = useResonite ? "Resonite" : useChilloutVr ? "ChilloutVR" : "VRChat";
        return File.Exists(PathOf(name)) ? [new CaptureSource(0, name, CaptureSourceKind.Window)] : [];
    }

    public async Task StartAsync(CaptureSource source, int intervalMs, CancellationToken cancellationToken)
    {
        await StopAsync();
        cancellationToken.ThrowIfCancellationRequested();
        var path = PathOf(source.Name);
        if (!File.Exists(path))
            throw new InvalidOperationException("The selected window has closed. Press Start tracking to detect it again.");
        SetInterval(intervalMs);
        _intervalChanged.Wait(0);
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = _cts.Token;
        _worker = Task.Run(() => CaptureAsync(path, token));
    }

    private async Task CaptureAsync(string path, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            if (!File.Exists(path))
            {
                SourceClosed?.Invoke(this, EventArgs.Empty);
                return;
            }
            try { BrightnessAvailable?.Invoke(this, ReadFrame(path)); }
            catch (Exception ex) { Warning?.Invoke(this, $"Frame analysis failed: {ex.Message}"); }
            await _intervalChanged.WaitAsync(Volatile.Read(ref _intervalMs), token).ConfigureAwait(false);
        }
    }

    private float ReadFrame(string path)
    {
        using var decoded = SKBitmap.Decode(path) ?? throw new InvalidDataException("The window image could not be read.");
        using var bitmap = decoded.Copy(SKColorType.Bgra8888);
        var pixels = bitmap.Bytes;
        var brightness = LuminanceAnalyzer.CalculateBgra(pixels, bitmap.Width, bitmap.Height, bitmap.RowBytes);
        var frame = new byte[bitmap.Width * bitmap.Height * 4];
        for (var y = 0; y < bitmap.Height; y++)
            Array.Copy(pixels, y * bitmap.RowBytes, frame, y * bitmap.Width * 4, bitmap.Width * 4);
        DebugFrameAvailable?.Invoke(this, new CaptureDebugFrame(frame, bitmap.Width, bitmap.Height, brightness, DateTimeOffset.Now));
        return brightness;
    }

    public void SetInterval(int intervalMs)
    {
        Volatile.Write(ref _intervalMs, Math.Clamp(intervalMs, 50, 5000));
        if (_intervalChanged.CurrentCount == 0)
            _intervalChanged.Release();
    }

    public async Task StopAsync()
    {
        _cts?.Cancel();
        if (_worker is not null)
        {
            try { await _worker.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        _worker = null;
        _cts?.Dispose();
        _cts = null;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _intervalChanged.Dispose();
    }

    private static string PathOf(string name) =>
        Path.Combine(Environment.GetEnvironmentVariable(FolderVariable) ?? string.Empty, name + ".png");
}
