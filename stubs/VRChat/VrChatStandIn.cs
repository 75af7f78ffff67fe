// Stand-in for VRChat's OSC side (the game is not rebuilt): advertises an OSCQuery service
// (_oscjson._tcp, instance name containing "VRChat") over mDNS, serves an avatar tree JSON file
// at /avatar over HTTP on 127.0.0.1, and prints each OSC message that reaches its UDP port.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Makaretu.Dns;

namespace VRChat;

public sealed class VrChatStandIn : IAsyncDisposable
{
    private readonly HttpListener _http = new();
    private readonly ServiceDiscovery _discovery = new();
    private readonly UdpClient _osc;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _serving;
    private readonly Task _listening;

    /// <summary>
    /// Starts serving avatarFile; oscPort 0 takes any free port.
    /// </summary>
    public VrChatStandIn(string avatarFile, int oscPort, Action<string> print)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        HttpPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _http.Prefixes.Add($"http://127.0.0.1:{HttpPort}/");
        _http.Start();
        _serving = ServeAsync(avatarFile);

        _osc = new UdpClient(new IPEndPoint(IPAddress.Loopback, oscPort));
        OscPort = ((IPEndPoint)_osc.Client.LocalEndPoint!).Port;
        _listening = ListenAsync(print);

        // Only the OSCQuery HTTP service is advertised; VRChat also advertises its OSC UDP port as
        // an _osc._udp service, which this stub leaves out.
        var profile = new ServiceProfile($"VRChat-Client-{HttpPort}", "_oscjson._tcp", (ushort)HttpPort, [IPAddress.Loopback]);
        _discovery.Advertise(profile);
        _discovery.Announce(profile);
    }

    public int HttpPort { get; }

    public int OscPort { get; }

    private async Task ServeAsync(string avatarFile)
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await _http.GetContextAsync(); }
            catch (Exception) when (_stop.IsCancellationRequested) { return; }
            using var response = context.Response;
            // Only /avatar is answered; VRChat's own OSCQuery server also answers the root path
            // and HOST_INFO requests, which get 404 here.
            if (context.Request.Url?.AbsolutePath.TrimEnd('/') != "/avatar")
            {
                response.StatusCode = 404;
                continue;
            }
            var body = await File.ReadAllBytesAsync(avatarFile);
            response.ContentType = "application/json";
            await response.OutputStream.WriteAsync(body);
        }
    }

    private async Task ListenAsync(Action<string> print)
    {
        while (!_stop.IsCancellationRequested)
        {
            UdpReceiveResult packet;
            try { packet = await _osc.ReceiveAsync(_stop.Token); }
            catch (Exception) when (_stop.IsCancellationRequested) { return; }
            try { print(Describe(packet.Buffer)); }
            catch (Exception ex) { print("Malformed OSC packet: " + ex.Message); }
        }
    }

    /// <summary>
    /// An OSC 1.0 message as text: its address, then each argument.
    /// </summary>
    public static string Describe(byte[] packet)
    {
        var offset = 0;
        var text = new StringBuilder(ReadString(packet, ref offset));
        var tags = ReadString(packet, ref offset);
        foreach (var tag in tags.TrimStart(','))
        {
            text.Append(' ').Append(tag switch
            {
                'f' => BinaryPrimitives.ReadSingleBigEndian(packet.AsSpan(Advance(ref offset, 4))).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                'T' => "True",
                'F' => "False",
                _ => throw new InvalidDataException("Unsupported OSC type tag " + tag)
            });
        }
        return text.ToString();
    }

    private static int Advance(ref int offset, int length)
    {
        var start = offset;
        offset += length;
        return start;
    }

    private static string ReadString(byte[] packet, ref int offset)
    {
        var end = Array.IndexOf(packet, (byte)0, offset);
        if (end < 0)
            throw new InvalidDataException("Unterminated OSC string.");
        var value = Encoding.ASCII.GetString(packet, offset, end - offset);
        offset = (end / 4 + 1) * 4;
        return value;
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _discovery.Unadvertise();
        _discovery.Dispose();
        _http.Close();
        _osc.Dispose();
        await Task.WhenAll(_serving, _listening);
        _stop.Dispose();
    }
}
