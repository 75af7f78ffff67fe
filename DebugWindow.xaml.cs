#nullable disable
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using FakeDilation.Models;
using Microsoft.UI.Xaml.Media.Imaging;

namespace FakeDilation
{
    /// <summary>
    /// A diagnostic window for inspecting the latest captured frame.
    /// </summary>
    public sealed partial class DebugWindow : global::Microsoft.UI.Xaml.Window
    {
        private readonly ViewModels.MainViewModel _viewModel;
        private bool _isClosed;
        private CaptureDebugFrame _pendingFrame;
        private int _updateQueued;
        private WriteableBitmap _sampleBitmap;
        private WriteableBitmap _luminanceBitmap;

        /// <summary>
        /// Initializes a new <see cref="DebugWindow"/>.
        /// </summary>
        /// <param name="viewModel">The running application's view model.</param>
        public DebugWindow(ViewModels.MainViewModel viewModel)
        {
            this.InitializeComponent();
            _viewModel = viewModel;
            Title = "Fake Dilation - Capture Debug";
            AppWindow.Resize(new global::Windows.Graphics.SizeInt32(920, 600));
            _viewModel.DebugFrameAvailable += OnDebugFrameAvailable;
            Closed += (_, _) =>
            {
                _isClosed = true;
                _viewModel.DebugFrameAvailable -= OnDebugFrameAvailable;
            };
        }

        /// <summary>
        /// May run on any thread. Only the newest frame is kept. _updateQueued (0 or 1) lets at
        /// most one ProcessPendingFrame wait on the UI thread, and frames arriving meanwhile just
        /// replace the pending one.
        /// </summary>
        private void OnDebugFrameAvailable(object sender, CaptureDebugFrame frame)
        {
            Interlocked.Exchange(ref _pendingFrame, frame);
            if (Interlocked.Exchange(ref _updateQueued, 1) != 0)
            {
                return;
            }

            if (!DispatcherQueue.TryEnqueue(ProcessPendingFrame))
            {
                // The queue refused the work, so the flag is reset and a later frame can try
                // again.
                Interlocked.Exchange(ref _updateQueued, 0);
            }
        }

        private void ProcessPendingFrame()
        {
            try
            {
                if (_isClosed)
                {
                    return;
                }

                var frame = Interlocked.Exchange(ref _pendingFrame, null);
                if (frame == null)
                {
                    return;
                }

                _sampleBitmap = UpdateBitmap(_sampleBitmap, frame.BgraPixels, frame.Width, frame.Height);
                _luminanceBitmap = UpdateBitmap(_luminanceBitmap, CreateLuminancePixels(frame.BgraPixels), frame.Width, frame.Height);
                SampleImage.Source = _sampleBitmap;
                LuminanceImage.Source = _luminanceBitmap;
                BrightnessText.Text = frame.Brightness.ToString("F2");
                DimensionsText.Text = $"{frame.Width} x {frame.Height} pixels";
                UpdatedText.Text = $"Updated {frame.CapturedAt:HH:mm:ss.fff}";
            }
            catch (Exception ex)
            {
                UpdatedText.Text = "Debug rendering paused: " + ex.Message;
            }
            finally
            {
                // The flag is cleared first. Then any frame that arrived during rendering is
                // rescheduled, because its sender saw the flag set and returned without queueing.
                Interlocked.Exchange(ref _updateQueued, 0);
                var nextFrame = Interlocked.Exchange(ref _pendingFrame, null);
                if (!_isClosed && nextFrame != null)
                {
                    OnDebugFrameAvailable(this, nextFrame);
                }
            }
        }

        private static WriteableBitmap UpdateBitmap(WriteableBitmap bitmap, byte[] pixels, int width, int height)
        {
            // The bitmap is reused while the size is unchanged. pixels must hold width × height ×
            // 4 BGRA bytes.
            if (bitmap == null || bitmap.PixelWidth != width || bitmap.PixelHeight != height)
            {
                bitmap = new WriteableBitmap(width, height);
            }

            using (Stream stream = bitmap.PixelBuffer.AsStream())
            {
                stream.Position = 0;
                stream.Write(pixels, 0, pixels.Length);
                bitmap.Invalidate();
                return bitmap;
            }
        }

        private static byte[] CreateLuminancePixels(byte[] bgra)
        {
            var luminance = new byte[bgra.Length];
            for (var index = 0; index < bgra.Length; index += 4)
            {
                // Weighted sum of red, green and blue (BGRA order, so red is at +2). White
                // 255,255,255 gives 255, and pure red 255,0,0 gives 54. Alpha is set opaque.
                var value = (byte)Math.Clamp(
                    (int)Math.Round(0.2126 * bgra[index + 2] + 0.7152 * bgra[index + 1] + 0.0722 * bgra[index]),
                    0,
                    255);
                luminance[index] = value;
                luminance[index + 1] = value;
                luminance[index + 2] = value;
                luminance[index + 3] = 255;
            }

            return luminance;
        }
    }
}
