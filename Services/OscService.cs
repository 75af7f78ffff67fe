/*
 * Owns one UDP OSC sender. Configure resolves the host, connects, and swaps the new sender in
 * before closing the old one. Send throws until Configure has succeeded.
 */
using Rug.Osc;
using System.Net;
namespace FakeDilation.Services;

public sealed class OscService : IOscService, IDisposable
{
    private OscSender? _sender;
    public void Configure(string host, int port)
    {
        if (string.IsNullOrWhiteSpace(host))
            throw new ArgumentException("OSC host is required.");
        if (port is < 1 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(port));
        // A literal IP is used as is. Otherwise the first IPv4 DNS result is taken, and First
        // throws when none exists. Local port 0 leaves the choice to the OS.
        var sender = new OscSender(IPAddress.TryParse(host.Trim(), out var address) ? address : Dns.GetHostAddresses(host.Trim()).First(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork), 0, port);
        try
        {
            sender.Connect();
        }
        catch
        {
            sender.Close();
            throw;
        }
        // The swap happens after a successful Connect, so a failed Configure keeps the previous
        // sender working.
        var previous = _sender;
        _sender = sender;
        previous?.Close();
    }
    public void Send(string address, float value)
    {
        if (_sender is null)
            throw new InvalidOperationException("OSC endpoint is not configured.");
        // Floats are clamped to 0–1, e.g. 1.3 is sent as 1 and -0.2 as 0.
        _sender.Send(new OscMessage(address, Math.Clamp(value, 0, 1)));
    }

    public void Send(string address, bool value)
    {
        if (_sender is null)
            throw new InvalidOperationException("OSC endpoint is not configured.");
        _sender.Send(new OscMessage(address, value));
    }
    public void Dispose() { _sender?.Close(); _sender = null; }
}
