namespace FakeDilation.Services;

/// <summary>
/// A shortcut to this program in VRCX's auto-start folder, which VRCX opens with itself.
/// </summary>
public sealed class VrcxStartupService
{
    public string StartupFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VRCX", "startup");

    public string ShortcutPath => Path.Combine(StartupFolder, "Fake Dilation.lnk");

    public bool IsInstalled => File.Exists(ShortcutPath);

    /// <summary>
    /// Writes the shortcut through the Windows Script Host; throws where it is missing.
    /// </summary>
    public void Add()
    {
        var target = Environment.ProcessPath
            ?? throw new InvalidOperationException("Could not locate the running application executable.");
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new PlatformNotSupportedException("Windows shortcuts are not available on this system.");
        Directory.CreateDirectory(StartupFolder);
        dynamic shell = Activator.CreateInstance(shellType)!;
        var shortcut = shell.CreateShortcut(ShortcutPath);
        shortcut.TargetPath = target;
        shortcut.WorkingDirectory = Path.GetDirectoryName(target);
        shortcut.Description = "Fake Dilation";
        shortcut.Save();
    }

    public void Remove()
    {
        if (IsInstalled)
            File.Delete(ShortcutPath);
    }
}
