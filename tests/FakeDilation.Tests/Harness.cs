using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using FakeDilation.Services;
using FakeDilation.ViewModels;
using Microsoft.UI.Dispatching;
using SkiaSharp;
using VRChat;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FakeDilation.Tests;

/// <summary>
/// The UI thread that Uno's X11 host runs in the program: one thread that runs what the
/// dispatcher is given, with the dispatcher's synchronization context. The host's hooks into
/// Uno's dispatcher are internal, so they are set here by reflection.
/// </summary>
internal static class Ui
{
    private static readonly BlockingCollection<Action> Work = new();
    private static readonly Thread Thread = new(Loop) { IsBackground = true, Name = "UI" };
    private static readonly SynchronizationContext Context;

    static Ui()
    {
        var dispatcher = typeof(DispatcherQueue).Assembly.GetType("Uno.UI.Dispatching.NativeDispatcher", true)!;
        const BindingFlags flags = BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic;
        var main = dispatcher.GetProperty("Main", flags)!.GetValue(null);
        Context = (SynchronizationContext)dispatcher.GetProperty("SynchronizationContext", flags)!.GetValue(main)!;
        dispatcher.GetField("HasThreadAccessOverride", flags)!.SetValue(null, new Func<bool>(() => System.Threading.Thread.CurrentThread == Thread));
        var dispatch = dispatcher.GetField("DispatchOverride", flags)!;
        var parameters = dispatch.FieldType.GetGenericArguments().Select(Expression.Parameter).ToArray();
        var add = Expression.Call(Expression.Constant(Work), nameof(Work.Add), null, parameters[0]);
        dispatch.SetValue(null, Expression.Lambda(dispatch.FieldType, add, parameters).Compile());
        Thread.Start();
    }

    private static void Loop()
    {
        SynchronizationContext.SetSynchronizationContext(Context);
        foreach (var action in Work.GetConsumingEnumerable())
            action();
    }

    public static Task<T> Run<T>(Func<Task<T>> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Work.Add(async () =>
        {
            try { done.SetResult(await work()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }

    public static Task<T> Run<T>(Func<T> work) => Run(() => Task.FromResult(work()));

    public static Task Run(Func<Task> work) => Run(async () => { await work(); return true; });

    public static Task Run(Action work) => Run(() => { work(); return true; });
}

/// <summary>
/// One run of the program as it joins its parts: a MainViewModel with its real services, its
/// settings and capture folder in a fresh temporary folder, and OSC received on 127.0.0.1.
/// </summary>
internal sealed class Harness : IAsyncDisposable
{
    private readonly UdpClient _osc = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly ConcurrentQueue<string> _messages = new();
    private readonly CancellationTokenSource _stop = new();
    private VrChatStandIn? _vrChat;

    public Harness()
    {
        Root = Directory.CreateTempSubdirectory("fakedilation-").FullName;
        // The user's data and settings folders, as a desktop session has them.
        foreach (var (variable, folder) in new[] { ("XDG_DATA_HOME", "data"), ("XDG_CONFIG_HOME", "config"), (GraphicsCaptureService.FolderVariable, "capture") })
            Environment.SetEnvironmentVariable(variable, Directory.CreateDirectory(Path.Combine(Root, folder)).FullName);
        _ = ReceiveAsync();
    }

    public string Root { get; }

    public string SettingsPath => Path.Combine(Root, "data", "FakeDilation", "settings.json");

    public MainViewModel ViewModel { get; private set; } = null!;

    /// <summary>
    /// The OSC messages received so far as "address value" text, oldest first.
    /// </summary>
    public IReadOnlyList<string> Messages => _messages.ToArray();

    /// <summary>
    /// Writes the settings file that the next view model loads.
    /// </summary>
    public void WriteSettings(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, json);
    }

    public async Task<MainViewModel> StartAsync()
    {
        ViewModel = await Ui.Run(() => new MainViewModel(DispatcherQueue.GetForCurrentThread()));
        var port = ((IPEndPoint)_osc.Client.LocalEndPoint!).Port;
        await Ui.Run(() => { ViewModel.OscHost = "127.0.0.1"; ViewModel.OscPort = port; });
        return ViewModel;
    }

    /// <summary>
    /// Opens the game's "window": a PNG of one grey level, named after the target.
    /// </summary>
    public void ShowWindow(byte grey, string target = "VRChat")
    {
        using var bitmap = new SKBitmap(32, 24);
        bitmap.Erase(new SKColor(grey, grey, grey));
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        var path = Path.Combine(Root, "capture", target + ".png");
        File.WriteAllBytes(path + ".tmp", png.ToArray());
        File.Move(path + ".tmp", path, true);
    }

    public void CloseWindow(string target = "VRChat") => File.Delete(Path.Combine(Root, "capture", target + ".png"));

    /// <summary>
    /// Starts the VRChat stand-in with an avatar tree, and names the avatar the way VRChat does:
    /// a JSON file under its OSC folder beside the local application-data folder.
    /// </summary>
    public async Task StartVrChatAsync(string avatarId, string avatarName, params string[] writableParameters)
    {
        var parameters = string.Join(",", writableParameters.Select((path, index) =>
            $"\"p{index}\": {{ \"FULL_PATH\": \"{path}\", \"ACCESS\": 3, \"TYPE\": \"f\" }}"));
        var tree = $$"""
            { "FULL_PATH": "/avatar", "ACCESS": 0, "CONTENTS": {
              "change": { "FULL_PATH": "/avatar/change", "ACCESS": 3, "VALUE": [ "{{avatarId}}" ] },
              "read": { "FULL_PATH": "/avatar/parameters/ReadOnly", "ACCESS": 1 },
              "parameters": { "FULL_PATH": "/avatar/parameters", "ACCESS": 0, "CONTENTS": { {{parameters}} } } } }
            """;
        var treePath = Path.Combine(Root, "avatar.json");
        await File.WriteAllTextAsync(treePath, tree);
        var names = Directory.CreateDirectory(Path.Combine(Root, "LocalLow", "VRChat", "VRChat", "OSC", "usr_test", "Avatars"));
        await File.WriteAllTextAsync(Path.Combine(names.FullName, avatarId + ".json"), $"{{ \"name\": \"{avatarName}\" }}");
        _vrChat = new VrChatStandIn(treePath, 0, _ => { });
        await WaitUntil(() => ViewModel.ActiveAvatarId == avatarId, 20);
    }

    public async Task StopVrChatAsync()
    {
        if (_vrChat is { } vrChat)
            await vrChat.DisposeAsync();
        _vrChat = null;
    }

    public void ClearMessages() => _messages.Clear();

    /// <summary>
    /// Waits for the messages to settle, then returns them.
    /// </summary>
    public async Task<IReadOnlyList<string>> ReceivedAsync(int atLeast)
    {
        await WaitUntil(() => _messages.Count >= atLeast);
        await Task.Delay(200);
        return Messages;
    }

    /// <summary>
    /// Polls a condition on the UI thread until it holds; fails after the timeout.
    /// </summary>
    public static async Task WaitUntil(Func<bool> condition, double seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!await Ui.Run(condition))
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("The condition did not hold within " + seconds + " s.");
            await Task.Delay(50);
        }
    }

    private async Task ReceiveAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try { _messages.Enqueue(VrChatStandIn.Describe((await _osc.ReceiveAsync(_stop.Token)).Buffer)); }
            catch (OperationCanceledException) { return; }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (ViewModel is not null)
            await Ui.Run(() => ViewModel.DisposeAsync().AsTask());
        await StopVrChatAsync();
        _stop.Cancel();
        _osc.Dispose();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
