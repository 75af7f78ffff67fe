/*
 * Immutable frame of raw BGRA bytes with size, brightness and capture time.
 */
namespace FakeDilation.Models;

public sealed record CaptureDebugFrame(byte[] BgraPixels, int Width, int Height, float Brightness, DateTimeOffset CapturedAt);
