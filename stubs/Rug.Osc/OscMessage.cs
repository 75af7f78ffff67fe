// Stand-in for Rug.Osc's OscMessage: an OSC 1.0 message with float and bool arguments.
using System.Buffers.Binary;
using System.Text;

namespace Rug.Osc;

public sealed class OscMessage
{
    public OscMessage(string address, params object[] args)
    {
        if (string.IsNullOrEmpty(address) || address[0] != '/')
            throw new ArgumentException("An OSC address must start with /.", nameof(address));
        Address = address;
        Arguments = args;
    }

    public string Address { get; }

    public object[] Arguments { get; }

    /// <summary>
    /// The address and the type tags as padded strings, then each float as four big-endian bytes;
    /// a bool is carried by its tag alone (T or F).
    /// </summary>
    public byte[] ToByteArray()
    {
        var tags = new StringBuilder(",");
        var data = new List<byte>();
        foreach (var argument in Arguments)
        {
            switch (argument)
            {
                case float value:
                    tags.Append('f');
                    var bytes = new byte[4];
                    BinaryPrimitives.WriteSingleBigEndian(bytes, value);
                    data.AddRange(bytes);
                    break;
                case bool value:
                    tags.Append(value ? 'T' : 'F');
                    break;
                default:
                    throw new ArgumentException("Unsupported OSC argument type: " + argument?.GetType().Name);
            }
        }

        var packet = new List<byte>();
        AppendString(packet, Address);
        AppendString(packet, tags.ToString());
        packet.AddRange(data);
        return packet.ToArray();
    }

    private static void AppendString(List<byte> packet, string value)
    {
        packet.AddRange(Encoding.ASCII.GetBytes(value));
        // At least one terminating zero, then zeros up to a multiple of four bytes.
        var padding = 4 - value.Length % 4;
        packet.AddRange(new byte[padding]);
    }
}
