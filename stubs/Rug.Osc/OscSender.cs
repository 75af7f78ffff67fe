// Stand-in for Rug.Osc's OscSender: sends OSC messages to one endpoint over UDP.
using System.Net;
using System.Net.Sockets;

namespace Rug.Osc;

public sealed class OscSender
{
    private readonly IPEndPoint _local;
    private readonly IPEndPoint _remote;
    private UdpClient? _client;

    public OscSender(IPAddress address, int localPort, int remotePort)
    {
        _remote = new IPEndPoint(address, remotePort);
        _local = new IPEndPoint(address.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, localPort);
    }

    public void Connect()
    {
        if (_client is not null)
            throw new InvalidOperationException("The sender is already connected.");
        var client = new UdpClient(_local);
        try
        {
            client.Connect(_remote);
        }
        catch
        {
            client.Dispose();
            throw;
        }
        _client = client;
    }

    public void Send(OscMessage message)
    {
        var client = _client ?? throw new InvalidOperationException("The sender is not connected.");
        var packet = message.ToByteArray();
        client.Send(packet, packet.Length);
    }

    public void Close()
    {
        _client?.Dispose();
        _client = null;
    }
}
