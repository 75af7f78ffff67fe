/*
 * Captures a window or monitor through Windows Graphics Capture and copies each analyzed frame
 * into a CPU-readable texture. It samples a grid of pixels and raises their average luminance plus
 * a small tiled preview image. The frame pool's callback only swaps the newest frame into a shared
 * slot and signals a semaphore. A background worker takes that frame, samples it, then sleeps for
 * the configured interval, so frames arriving during the sleep replace one another and only the
 * latest is analyzed. StartAsync stops any previous capture first, and StopAsync ends the worker
 * before releasing the capture and Direct3D objects.
 */
using FakeDilation.Interop;
using FakeDilation.Models;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Capture;

namespace FakeDilation.Services;

public sealed class GraphicsCaptureService : ICaptureService, IAsyncDisposable
{
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private IDirect3DDevice? _winRtDevice;
    private Direct3D11CaptureFramePool? _pool;
    private GraphicsCaptureSession? _session;
    private GraphicsCaptureItem? _captureItem;
    private ID3D11Texture2D? _staging;
    private CancellationTokenSource? _cts;
    private Task? _worker;
    /// <summary>
    /// Written by SetInterval and read by the worker through Volatile, always clamped to 50–5000
    /// ms.
    /// </summary>
    private int _intervalMs;
    private readonly object _intervalSync = new();
    /// <summary>
    /// Maximum count of 1, so several frames arriving before the worker wakes collapse into one
    /// signal.
    /// </summary>
    private readonly SemaphoreSlim _frameSignal = new(0, 1);
    /// <summary>
    /// The linked token source of the worker's current sleep, guarded by _intervalSync so
    /// SetInterval can cut that sleep short.
    /// </summary>
    private CancellationTokenSource? _activeIntervalDelay;
    /// <summary>
    /// Holds at most one undisposed frame. Ownership passes between the callback and the worker
    /// through Interlocked.Exchange.
    /// </summary>
    private Direct3D11CaptureFrame? _latestFrame;
    private Windows.Graphics.SizeInt32 _poolSize;
    /// <summary>
    /// The preview is a grid of up to 8×5 samples, each drawn as a tile of up to 8×8 pixels.
    /// </summary>
    private const int SampleColumns = 8;
    private const int SampleRows = 5;
    private const int SampleTileSize = 8;

    public event EventHandler<float>? BrightnessAvailable;
    public event EventHandler<CaptureDebugFrame>? DebugFrameAvailable;
    public event EventHandler<string>? Warning;
    public event EventHandler? SourceClosed;

    public IReadOnlyList<CaptureSource> EnumerateSources(bool useResonite = false, bool useChilloutVr = false)
        => NativeMethods.EnumerateCaptureSources(useResonite, useChilloutVr);

    public async Task StartAsync(CaptureSource source, int intervalMs, CancellationToken cancellationToken)
    {
        // Releasing any running capture first keeps a restart from leaving the previous device,
        // pool or worker alive.
        await StopAsync();
        cancellationToken.ThrowIfCancellationRequested();
        if (!GraphicsCaptureSession.IsSupported())
            throw new NotSupportedException("Windows Graphics Capture is not supported on this Windows version.");

        if (source.Kind == CaptureSourceKind.Window)
        {
            if (!NativeMethods.IsWindow(source.Handle))
                throw new InvalidOperationException("The selected window has closed. Press Start tracking to detect it again.");
            if (NativeMethods.IsIconic(source.Handle))
                throw new InvalidOperationException("The selected window is minimized. Restore its window and try Start tracking again.");
        }

        try
        {
            var captureItem = CaptureInterop.CreateItem(source.Handle, source.Kind == CaptureSourceKind.Monitor);
            // Stored in the field before the size check so that the catch's StopAsync also
            // unsubscribes Closed when the check fails.
            _captureItem = captureItem;
            if (source.Kind == CaptureSourceKind.Window)
                _captureItem.Closed += OnCaptureItemClosed;
            if (captureItem.Size.Width <= 0 || captureItem.Size.Height <= 0)
                throw new InvalidOperationException("The selected window is not ready for capture. Wait for it to load and try again.");

            SetInterval(intervalMs);
            // Linked to the caller's token, so either cancelling that token or calling StopAsync
            // ends the worker.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
                new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 }, out _device, out _context).CheckError();
            _winRtDevice = CaptureInterop.CreateWinRtDevice(_device);
            // A free-threaded pool raises FrameArrived on a thread-pool thread without needing a
            // dispatcher. It keeps two buffers at the item's current size.
            _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(
                _winRtDevice,
                Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized,
                2,
                captureItem.Size);
            _poolSize = captureItem.Size;
            _pool.FrameArrived += OnFrameArrived;
            _session = _pool.CreateCaptureSession(captureItem);
            _session.IsCursorCaptureEnabled = false;
            _session.StartCapture();
            var token = _cts.Token;
            _worker = Task.Run(() => ProcessFramesAsync(token));
        }
        catch (Exception ex)
        {
            // Disposes whatever was created before the failure, then rethrows. One specific
            // HResult is rewrapped with instructions for the user.
            await StopAsync();
            if (ex.HResult == unchecked((int)0x80070057))
                throw new InvalidOperationException("Windows rejected the selected capture window (0x80070057). Restore the game window, wait for it to load, then press Start tracking again.", ex);
            throw;
        }
    }

    private void OnCaptureItemClosed(GraphicsCaptureItem sender, object args)
        => SourceClosed?.Invoke(this, EventArgs.Empty);

    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        try
        {
            var frame = sender.TryGetNextFrame();
            // The newest frame wins, and the displaced frame, which the worker never took, is
            // disposed here.
            var previous = Interlocked.Exchange(ref _latestFrame, frame);
            previous?.Dispose();
            // Checking the count first keeps it at most one when the worker has not yet consumed
            // the previous signal.
            if (_frameSignal.CurrentCount == 0)
                _frameSignal.Release();
            // Frames keep the pool's size, cropped or padded, when the window is resized; the pool
            // is recreated at the new size so the following frames cover the whole window.
            if (frame is not null && !frame.ContentSize.Equals(_poolSize) && _winRtDevice is { } device)
            {
                _poolSize = frame.ContentSize;
                sender.Recreate(device, Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _poolSize);
            }
        }
        catch (Exception ex) { Warning?.Invoke(this, $"Capture frame failed: {ex.Message}"); }
    }

    private async Task ProcessFramesAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // Cancellation throws OperationCanceledException here, which ends the loop and is
            // swallowed by StopAsync.
            await _frameSignal.WaitAsync(token).ConfigureAwait(false);
            // Takes ownership of the frame, which is disposed at the end of the iteration. It is
            // null when TryGetNextFrame returned none or StopAsync emptied the slot.
            using var frame = Interlocked.Exchange(ref _latestFrame, null);
            if (frame is null)
                continue;
            // Sampling or handler errors become warnings, so one bad frame does not stop the loop.
            try { BrightnessAvailable?.Invoke(this, SampleFrame(frame)); }
            catch (Exception ex) { Warning?.Invoke(this, $"Frame analysis failed: {ex.Message}"); }

            CancellationTokenSource delaySource;
            // The source is published under the lock so that SetInterval cancels exactly this
            // sleep.
            lock (_intervalSync)
                _activeIntervalDelay = delaySource = CancellationTokenSource.CreateLinkedTokenSource(token);
            try
            {
                // The interval is reread for every sleep, so a new value applies from the next
                // frame on.
                await Task.Delay(Volatile.Read(ref _intervalMs), delaySource.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // A live interval-setting change canceled the sleep; use the new value immediately.
            }
            finally
            {
                lock (_intervalSync)
                {
                    // Clears the slot only if it still holds this sleep's source.
                    if (ReferenceEquals(_activeIntervalDelay, delaySource))
                        _activeIntervalDelay = null;
                }
                delaySource.Dispose();
            }
        }
    }

    public void SetInterval(int intervalMs)
    {
        // Example: 10 becomes 50 and 10000 becomes 5000. Cancelling the current sleep sends the
        // worker straight back to waiting for a frame.
        Volatile.Write(ref _intervalMs, Math.Clamp(intervalMs, 50, 5000));
        lock (_intervalSync)
            _activeIntervalDelay?.Cancel();
    }

    private unsafe float SampleFrame(Direct3D11CaptureFrame frame)
    {
        using var surface = CaptureInterop.GetTexture(frame.Surface);
        var desc = surface.Description;
        var width = checked((int)desc.Width);
        var height = checked((int)desc.Height);
        // The grid shrinks for tiny surfaces, so a surface 4 pixels wide gets 4 columns.
        var columns = Math.Min(SampleColumns, width);
        var rows = Math.Min(SampleRows, height);
        // Each tile is as wide as the space one column covers, between 1 and 8 pixels. A 40×20
        // surface gives 5×4 tiles and a 40×20 preview.
        var tileSize = Math.Min(SampleTileSize, Math.Max(1, width / columns));
        var tileSizeY = Math.Min(SampleTileSize, Math.Max(1, height / rows));
        var previewWidth = columns * tileSize;
        var previewHeight = rows * tileSizeY;
        // The staging texture is reused and is only recreated when the surface size changes, such
        // as after the pool is resized.
        if (_staging is null || _staging.Description.Width != width || _staging.Description.Height != height)
        {
            _staging?.Dispose();
            _staging = _device!.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging,
                CPUAccessFlags = CpuAccessFlags.Read
            });
        }

        var context = _context ?? throw new InvalidOperationException("Capture device context is unavailable.");
        // Copying the captured surface into a staging texture with CPU read access is what makes
        // it mappable.
        context.CopyResource(_staging, surface);
        var map = context.Map(_staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        try
        {
            // Rows can be padded, so offsets use RowPitch rather than width × 4.
            var stagingPitch = checked((int)map.RowPitch);
            var source = new ReadOnlySpan<byte>((void*)map.DataPointer, checked(stagingPitch * height));
            var debugPixels = new byte[checked(previewWidth * previewHeight * 4)];

            double total = 0;
            for (var sampleY = 0; sampleY < rows; sampleY++)
            {
                // Samples the middle of each cell: height 1080 with 5 rows gives y = 108, 324,
                // 540, 756 and 972.
                var y = Math.Clamp((int)((sampleY + 0.5) * height / rows), 0, height - 1);
                for (var sampleX = 0; sampleX < columns; sampleX++)
                {
                    var x = Math.Clamp((int)((sampleX + 0.5) * width / columns), 0, width - 1);
                    // Bytes are in BGRA order: index 0 is blue, 1 green, 2 red.
                    var pixel = source.Slice(y * stagingPitch + x * 4, 4);
                    // The byte offset of this sample's tile corner in the preview, at 4 bytes per
                    // pixel.
                    var previewOffset = (sampleY * tileSizeY * previewWidth + sampleX * tileSize) * 4;
                    for (var tileY = 0; tileY < tileSizeY; tileY++)
                    {
                        for (var tileX = 0; tileX < tileSize; tileX++)
                            pixel.CopyTo(debugPixels.AsSpan(previewOffset + (tileY * previewWidth + tileX) * 4));
                    }
                    // BT.709 relative luminance from the sampled BGRA values.
                    total += 0.2126 * pixel[2] + 0.7152 * pixel[1] + 0.0722 * pixel[0];
                }
            }
            // Averages over the sampled points only and scales the result to 0–1.
            var brightness = (float)(total / (columns * rows * 255.0));
            DebugFrameAvailable?.Invoke(this, new CaptureDebugFrame(debugPixels, previewWidth, previewHeight, brightness, DateTimeOffset.Now));
            return brightness;
        }
        finally
        {
            // Unmap runs even when sampling or a DebugFrameAvailable handler throws.
            context.Unmap(_staging, 0);
        }
    }

    public async Task StopAsync()
    {
        // Cancelling before the await lets the worker's pending wait or sleep end.
        _cts?.Cancel();
        if (_worker is not null)
        {
            try { await _worker.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        _worker = null;
        // Unsubscribing first means no new frame reaches _latestFrame after it is cleared below.
        if (_pool is not null)
            _pool.FrameArrived -= OnFrameArrived;
        if (_captureItem is not null)
        {
            _captureItem.Closed -= OnCaptureItemClosed;
            _captureItem = null;
        }
        var latest = Interlocked.Exchange(ref _latestFrame, null);
        latest?.Dispose();
        // The session and pool are released before the device they were created from, and the
        // context before the device.
        _session?.Dispose();
        _session = null;
        _pool?.Dispose();
        _pool = null;
        _winRtDevice?.Dispose();
        _winRtDevice = null;
        _staging?.Dispose();
        _staging = null;
        _context?.Dispose();
        _context = null;
        _device?.Dispose();
        _device = null;
        _cts?.Dispose();
        _cts = null;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _frameSignal.Dispose();
    }
}
