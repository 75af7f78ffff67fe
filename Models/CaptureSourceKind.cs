/*
 * Distinguishes a capture source that is one window from one that is a whole monitor.
 */
namespace FakeDilation.Models;

public enum CaptureSourceKind
{
    Window,
    Monitor
}
