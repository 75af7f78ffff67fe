// Starts the VRChat stand-in: VRChat [avatar.json] [osc-port]
using VRChat;

var avatarFile = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "avatar.json");
var oscPort = args.Length > 1 ? int.Parse(args[1]) : 9000;
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();

await using var standIn = new VrChatStandIn(avatarFile, oscPort, Console.WriteLine);
Console.WriteLine($"VRChat stand-in: OSCQuery on http://127.0.0.1:{standIn.HttpPort}/avatar, OSC on UDP {standIn.OscPort}.");
await stop.Task;
