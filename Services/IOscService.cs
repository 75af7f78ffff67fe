/*
 * Contract for sending float or bool OSC values to the host and port set by Configure.
 */
namespace FakeDilation.Services;

public interface IOscService : IDisposable
{
    void Configure(string host, int port);
    void Send(string address, float value);
    void Send(string address, bool value);
}
