/*
 * Lists the visible, titled top-level windows that belong to the chosen game, and exposes the
 * Win32 checks for whether a window still exists or is minimized. EnumerateCaptureSources walks
 * the top-level windows through EnumWindows, filters each one in the callback and gathers the
 * matches into a list it returns once enumeration ends.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using FakeDilation.Models;

namespace FakeDilation.Interop;

internal static class NativeMethods
{
    /// <summary>
    /// The visible top-level windows of the selected game (VRChat unless Resonite or ChilloutVR is
    /// chosen), matched by window title or process name.
    /// </summary>
    public static IReadOnlyList<CaptureSource> EnumerateCaptureSources(bool useResonite, bool useChilloutVr)
    {
        // Resonite wins when both flags are set.
        var game = useResonite ? "Resonite" : useChilloutVr ? "ChilloutVR" : "VRChat";
        var sources = new List<CaptureSource>();
        // The callback runs on this thread during EnumWindows, so the list is complete when the
        // call returns; returning true from it keeps enumeration going, so every window is
        // visited.
        EnumWindows((window, _) =>
        {
            if (!IsWindowVisible(window))
                return true;
            var title = GetTitle(window);
            if (string.IsNullOrWhiteSpace(title))
                return true;
            // A window matches when its whole title or its process name equals the game name,
            // ignoring case; a window titled "VRChat" matches, but "VRChat Launcher" matches only
            // if its process is named VRChat.
            if (title.Equals(game, StringComparison.OrdinalIgnoreCase)
                || string.Equals(GetProcessName(window), game, StringComparison.OrdinalIgnoreCase))
                sources.Add(new CaptureSource(window, title, CaptureSourceKind.Window));
            return true;
        }, 0);
        return sources;
    }

    private static string GetTitle(nint window)
    {
        // Zero or less means no title or an error; both give an empty string, which makes the
        // caller skip the window.
        var length = GetWindowTextLength(window);
        if (length <= 0)
            return string.Empty;
        // One extra character leaves room for the terminating null, and the capacity is what is
        // passed as maxCount.
        var text = new StringBuilder(length + 1);
        GetWindowText(window, text, text.Capacity);
        return text.ToString();
    }

    private static string? GetProcessName(nint window)
    {
        // If the process can't be opened by this id, the exceptions below give null, and the
        // process-name comparison then fails.
        GetWindowThreadProcessId(window, out var processId);
        try
        {
            using var process = Process.GetProcessById((int)processId);
            return process.ProcessName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // The process ended while the windows were listed.
            return null;
        }
    }

    private delegate bool EnumWindowsProc(nint window, nint parameter);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW")]
    private static extern int GetWindowTextLength(nint window);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint window, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll")]
    public static extern bool IsWindow(nint window);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(nint window);
}
