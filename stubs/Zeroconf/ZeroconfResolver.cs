// Stand-in for the Zeroconf library's resolver: browses one DNS-SD service type over multicast DNS
// and returns each instance found with its address and port. The mDNS work is done by
// Makaretu.Dns.Multicast.
using Makaretu.Dns;

namespace Zeroconf;

public interface IService
{
    string Name { get; }
    int Port { get; }
}

public interface IZeroconfHost
{
    string DisplayName { get; }
    string? IPAddress { get; }
    IReadOnlyDictionary<string, IService> Services { get; }
}

public static class ZeroconfResolver
{
    /// <summary>
    /// Queries for the service type, then for the SRV and address records of each instance that
    /// answers, and collects answers for scanTime. A scan that finds nothing is repeated after
    /// retryDelayMilliseconds until retries scans have run.
    /// </summary>
    public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(
        string protocol,
        TimeSpan scanTime = default,
        int retries = 2,
        int retryDelayMilliseconds = 2000,
        CancellationToken cancellationToken = default)
    {
        var service = new DomainName(protocol.TrimEnd('.'));
        if (scanTime <= TimeSpan.Zero)
            scanTime = TimeSpan.FromSeconds(2);
        for (var scan = 1; ; scan++)
        {
            var hosts = await ScanAsync(service, scanTime, cancellationToken).ConfigureAwait(false);
            if (hosts.Count > 0 || scan >= retries)
                return hosts;
            await Task.Delay(retryDelayMilliseconds, cancellationToken).ConfigureAwait(false);
        }
    }

    private static async Task<IReadOnlyList<IZeroconfHost>> ScanAsync(DomainName service, TimeSpan scanTime, CancellationToken cancellationToken)
    {
        var records = new List<ResourceRecord>();
        using var mdns = new MulticastService();
        mdns.AnswerReceived += (_, e) =>
        {
            var follow = new List<(DomainName Name, DnsType Type)>();
            lock (records)
            {
                foreach (var record in e.Message.Answers.Concat(e.Message.AdditionalRecords))
                {
                    records.Add(record);
                    if (record is PTRRecord ptr && ptr.Name == service)
                        follow.Add((ptr.DomainName, DnsType.SRV));
                    else if (record is SRVRecord srv)
                        follow.Add((srv.Target, DnsType.A));
                }
                // Records that came in the same answer need no question of their own.
                follow.RemoveAll(q => records.Any(r => r.Name == q.Name && r.Type == q.Type));
            }
            foreach (var (name, type) in follow)
                mdns.SendQuery(name, type: type);
        };
        mdns.Start();
        mdns.SendQuery(service, type: DnsType.PTR);
        await Task.Delay(scanTime, cancellationToken).ConfigureAwait(false);
        mdns.Stop();

        lock (records)
        {
            var hosts = new List<IZeroconfHost>();
            var instances = records.OfType<PTRRecord>().Where(r => r.Name == service).Select(r => r.DomainName).Distinct();
            foreach (var instance in instances)
            {
                if (records.OfType<SRVRecord>().FirstOrDefault(r => r.Name == instance) is not { } srv)
                    continue;
                var address = records.OfType<ARecord>().FirstOrDefault(r => r.Name == srv.Target)?.Address;
                var entry = new ServiceEntry(instance.ToString(), srv.Port);
                hosts.Add(new ZeroconfHost(instance.Labels[0], address?.ToString(),
                    new Dictionary<string, IService> { [service.ToString()] = entry }));
            }
            return hosts;
        }
    }

    private sealed record ServiceEntry(string Name, int Port) : IService;

    private sealed record ZeroconfHost(string DisplayName, string? IPAddress, IReadOnlyDictionary<string, IService> Services) : IZeroconfHost;
}
