using Jalvitec.Core.Interfaces;
using Jalvitec.Core.Models;
using static Jalvitec.Core.Services.CommandExecutorExtensions;

namespace Jalvitec.Core.Services.Windows;

public sealed class WindowsNetworkAdapterService(ICommandExecutor executor) : INetworkAdapterService
{
    private const string Query = "ConvertTo-Json -Depth 3 -InputObject @(Get-NetAdapter | ForEach-Object { [pscustomobject]@{ " +
        "Name = $_.Name; Status = \"$($_.Status)\"; " +
        "Ipv4 = @((Get-DnsClientServerAddress -InterfaceIndex $_.ifIndex -AddressFamily IPv4).ServerAddresses); " +
        "Ipv6 = @((Get-DnsClientServerAddress -InterfaceIndex $_.ifIndex -AddressFamily IPv6).ServerAddresses) } })";

    public async Task<IReadOnlyList<NetworkAdapterInfo>> GetAdaptersAsync() =>
        (await executor.QueryJsonAsync<AdapterJson[]>(Query))
            .Select(a => new NetworkAdapterInfo(a.Name, a.Status != "Disabled", a.Ipv4 ?? [], a.Ipv6 ?? [])).ToList();

    public Task<NetworkAdapterDetails?> GetDetailsAsync(string adapterName) => executor.QueryJsonAsync<NetworkAdapterDetails?>(
        $"Get-NetAdapter -Name {Quote(adapterName)} | Select-Object MacAddress, LinkSpeed | ConvertTo-Json");

    private sealed record AdapterJson(string Name, string Status, string[]? Ipv4, string[]? Ipv6);
}

public sealed class WindowsDnsConfigurationService(ICommandExecutor executor) : IDnsConfigurationService
{
    public Task<CommandResult> SetDnsServersAsync(string adapterName, IReadOnlyList<string> servers) => executor.RunPowerShellAsync(
        $"Set-DnsClientServerAddress -InterfaceAlias {Quote(adapterName)} -ServerAddresses ({string.Join(",", servers.Select(Quote))})");

    public Task<CommandResult> ResetToDhcpAsync(string adapterName) => executor.RunPowerShellAsync(
        $"Set-DnsClientServerAddress -InterfaceAlias {Quote(adapterName)} -ResetServerAddresses");
}

public sealed class WindowsDohConfigurationService(ICommandExecutor executor) : IDohConfigurationService
{
    public async Task<bool> IsEnabledAsync(IReadOnlyList<string> servers, string template)
    {
        var registered = await executor.QueryJsonAsync<DohJson[]>(
            "ConvertTo-Json -InputObject @(Get-DnsClientDohServerAddress | Select-Object ServerAddress, DohTemplate)");
        return servers.All(s => registered.Any(r => r.ServerAddress == s && r.DohTemplate == template));
    }

    public Task<CommandResult> SetAsync(string server, string template, bool enable)
    {
        var remove = $"Remove-DnsClientDohServerAddress -ServerAddress {Quote(server)} -ErrorAction SilentlyContinue";
        return executor.RunPowerShellAsync(enable
            ? $"{remove}; Add-DnsClientDohServerAddress -ServerAddress {Quote(server)} -DohTemplate {Quote(template)} -AllowFallbackToUdp $false -AutoUpgrade $true"
            : remove);
    }

    private sealed record DohJson(string ServerAddress, string DohTemplate);
}

public sealed class WindowsDotConfigurationService(ICommandExecutor executor) : IDotConfigurationService
{
    // As for DoH, an earlier registration is removed first: adding one again fails.
    public async Task<CommandResult> SetAsync(string server, string host, bool enable)
    {
        var remove = await executor.RunAsync("netsh", "dns", "delete", "encryption", $"server={server}", "protocol=dot");
        return enable ? await executor.RunAsync("netsh", "dns", "add", "encryption", $"server={server}", $"dothost={host}", "autoupgrade=yes", "udpfallback=no") : remove;
    }
}

public sealed class WindowsDnsCacheService(ICommandExecutor executor) : IDnsCacheService
{
    public Task<CommandResult> FlushAsync() => executor.RunAsync("ipconfig", "/flushdns");
}

public sealed class WindowsGhostAdapterService(ICommandExecutor executor) : IGhostAdapterService
{
    public async Task<IReadOnlyList<(string Name, CommandResult Result)>> RemoveDisconnectedAsync()
    {
        var devices = await executor.QueryJsonAsync<DeviceJson[]>(
            "ConvertTo-Json -InputObject @(Get-PnpDevice -Class Net | Where-Object { -not $_.Present } | Select-Object InstanceId, FriendlyName)");
        var results = new List<(string, CommandResult)>();
        foreach (var device in devices)
            results.Add((device.FriendlyName, await executor.RunAsync("pnputil", "/remove-device", device.InstanceId)));
        return results;
    }

    private sealed record DeviceJson(string InstanceId, string FriendlyName);
}

public sealed class WindowsNetworkAdapterNameService(ICommandExecutor executor) : INetworkAdapterNameService
{
    public Task<CommandResult> RenameAsync(string adapterName, string newName) =>
        executor.RunPowerShellAsync($"Rename-NetAdapter -Name {Quote(adapterName)} -NewName {Quote(newName)}");
}

public sealed class WindowsNetworkDiagnosticsService : NetworkDiagnosticsService;
