using System.Text.RegularExpressions;
using Jalvitec.Core.Interfaces;
using Jalvitec.Core.Models;

namespace Jalvitec.Core.Services.MacOS;

// networksetup names network services; they stand for adapters on macOS.
public sealed class MacNetworkAdapterService(ICommandExecutor executor) : INetworkAdapterService
{
    public async Task<IReadOnlyList<NetworkAdapterInfo>> GetAdaptersAsync()
    {
        var list = await executor.RunAsync("networksetup", "-listallnetworkservices");
        if (!list.Success) throw new InvalidOperationException(list.Error);
        var adapters = new List<NetworkAdapterInfo>();
        // The first line explains that an asterisk marks a disabled service.
        foreach (var line in list.Output.Split('\n').Skip(1).Select(l => l.Trim()).Where(l => l.Length > 0))
        {
            var name = line.TrimStart('*');
            var dns = await executor.RunAsync("networksetup", "-getdnsservers", name);
            var servers = dns.Success ? dns.Output.Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0 && !s.Contains(' ')).ToList() : [];
            adapters.Add(new(name, !line.StartsWith('*'), servers.Where(s => !s.Contains(':')).ToList(), servers.Where(s => s.Contains(':')).ToList()));
        }
        return adapters;
    }

    public async Task<NetworkAdapterDetails?> GetDetailsAsync(string adapterName)
    {
        var result = await executor.RunAsync("networksetup", "-getmacaddress", adapterName);
        var mac = Regex.Match(result.Output, "([0-9a-fA-F]{2}:){5}[0-9a-fA-F]{2}");
        return new(mac.Success ? mac.Value : null, null);
    }
}

public sealed class MacDnsConfigurationService(ICommandExecutor executor) : IDnsConfigurationService
{
    public Task<CommandResult> SetDnsServersAsync(string adapterName, IReadOnlyList<string> servers) =>
        executor.RunAsync("networksetup", ["-setdnsservers", adapterName, .. servers]);

    public Task<CommandResult> ResetToDhcpAsync(string adapterName) =>
        executor.RunAsync("networksetup", "-setdnsservers", adapterName, "Empty");
}

public sealed class MacDnsCacheService(ICommandExecutor executor) : IDnsCacheService
{
    public Task<CommandResult> FlushAsync() =>
        executor.RunAllAsync(["dscacheutil", "-flushcache"], ["killall", "-HUP", "mDNSResponder"]);
}

public sealed class MacNetworkDiagnosticsService : NetworkDiagnosticsService;
