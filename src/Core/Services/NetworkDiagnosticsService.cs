using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Jalvitec.Core.Interfaces;
using Jalvitec.Core.Models;

namespace Jalvitec.Core.Services;

// Ping and traceroute shared by the Windows and macOS service sets.
public abstract class NetworkDiagnosticsService : INetworkDiagnosticsService
{
    private const int TimeoutMs = 1000;
    private const int MaxHops = 30;

    public async Task<IReadOnlyList<long?>> PingAsync(string target, int count)
    {
        using var ping = new Ping();
        var times = new List<long?>();
        for (var i = 0; i < count; i++)
        {
            var reply = await ping.SendPingAsync(target, TimeoutMs);
            times.Add(reply.Status == IPStatus.Success ? reply.RoundtripTime : null);
        }
        return times;
    }

    public async Task<IReadOnlyList<TraceRouteHop>> TraceRouteAsync(string target)
    {
        var address = (await Dns.GetHostAddressesAsync(target)).OrderBy(a => a.AddressFamily != AddressFamily.InterNetwork).First();
        using var ping = new Ping();
        var hops = new List<TraceRouteHop>();
        for (var ttl = 1; ttl <= MaxHops; ttl++)
        {
            var watch = Stopwatch.StartNew();
            var reply = await ping.SendPingAsync(address, TimeoutMs, new byte[32], new PingOptions(ttl, true));
            var answered = reply.Status is IPStatus.Success or IPStatus.TtlExpired;
            hops.Add(new(ttl, answered ? reply.Address.ToString() : null, answered ? watch.Elapsed.TotalMilliseconds : null));
            if (reply.Status == IPStatus.Success) break;
        }
        return hops;
    }
}
