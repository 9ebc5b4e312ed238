using Jalvitec.Core.Interfaces;
using Jalvitec.Core.Models;
using static Jalvitec.Core.Services.CommandExecutorExtensions;

namespace Jalvitec.Core.Services.Windows;

public sealed class WindowsTcpTuningService(ICommandExecutor executor) : ITcpTuningService
{
    private static readonly string[] Templates = ["Internet", "InternetCustom", "Datacenter", "DatacenterCustom", "Compat"];

    private const string StatusQuery = "$t = Get-NetTCPSetting -SettingName Internet; $o = Get-NetOffloadGlobalSetting; [pscustomobject]@{ " +
        "CongestionProvider = \"$($t.CongestionProvider)\"; AutoTuningLevelLocal = \"$($t.AutoTuningLevelLocal)\"; " +
        "EcnCapability = \"$($t.EcnCapability)\"; Timestamps = \"$($t.Timestamps)\"; " +
        "ReceiveSideScaling = \"$($o.ReceiveSideScaling)\"; ReceiveSegmentCoalescing = \"$($o.ReceiveSegmentCoalescing)\" } | ConvertTo-Json";

    public async Task<TcpStatus> GetStatusAsync()
    {
        var s = await executor.QueryJsonAsync<StatusJson>(StatusQuery);
        return new(s.CongestionProvider, s.ReceiveSegmentCoalescing == "Enabled", s.EcnCapability == "Enabled",
            s.Timestamps == "Enabled", s.ReceiveSideScaling == "Enabled", s.AutoTuningLevelLocal);
    }

    public Task<CommandResult> SetBbr2Async(bool enable) => executor.RunAllAsync([
        .. Templates.Select(t => new[] { "netsh", "int", "tcp", "set", "supplemental", $"template={t}", $"congestionprovider={(enable ? "bbr2" : "default")}" }),
        .. new[] { "ipv4", "ipv6" }.Select(ip => new[] { "netsh", "int", ip, "set", "global", $"loopbacklargemtu={(enable ? "disable" : "enable")}" })]);

    public Task<CommandResult> RestoreTcpStackAsync() => executor.RunAsync("netsh", "int", "tcp", "reset");

    public Task<CommandResult> RestoreTcpGlobalSettingsAsync() => executor.RunAllAsync([
        .. new[] { "rss=enabled", "rsc=enabled", "ecncapability=disabled", "timestamps=disabled", "initialrto=3000",
                   "fastopen=enabled", "fastopenfallback=enabled", "hystart=enabled", "prr=enabled", "pacingprofile=off" }
            .Select(v => new[] { "netsh", "int", "tcp", "set", "global", v })]);

    public Task<CommandResult> RestoreTcpAckAsync() => executor.RunPowerShellAsync(
        "Get-ChildItem 'HKLM:\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces' | ForEach-Object { " +
        "Remove-ItemProperty -Path $_.PSPath -Name TcpAckFrequency, TCPNoDelay, TcpDelAckTicks -ErrorAction SilentlyContinue }");

    public Task<CommandResult> SetAutoTuningLevelAsync(AutoTuningLevel level) =>
        executor.RunAsync("netsh", "int", "tcp", "set", "global", $"autotuninglevel={level.ToString().ToLowerInvariant()}");

    public Task<CommandResult> SetGlobalFeatureAsync(string feature, bool enable) =>
        executor.RunAsync("netsh", "int", "tcp", "set", "global", $"{feature}={(enable ? "enabled" : "disabled")}");

    public async Task<IReadOnlyList<(string Alias, int Metric, long Mtu)>> GetIpv4InterfacesAsync() =>
        (await executor.QueryJsonAsync<InterfaceJson[]>(
            "ConvertTo-Json -InputObject @(Get-NetIPInterface -AddressFamily IPv4 | Select-Object InterfaceAlias, InterfaceMetric, NlMtu)"))
            .Select(i => (i.InterfaceAlias, i.InterfaceMetric, i.NlMtu)).ToList();

    public Task<CommandResult> SetMtu1500Async(string interfaceAlias) => executor.RunAllAsync([
        .. new[] { "ipv4", "ipv6" }.Select(ip => new[] { "netsh", "interface", ip, "set", "subinterface", interfaceAlias, "mtu=1500", "store=persistent" })]);

    public Task<CommandResult> ShowGlobalAsync() => executor.RunAsync("netsh", "int", "tcp", "show", "global");

    private sealed record StatusJson(string CongestionProvider, string AutoTuningLevelLocal, string EcnCapability,
        string Timestamps, string ReceiveSideScaling, string ReceiveSegmentCoalescing);
    private sealed record InterfaceJson(string InterfaceAlias, int InterfaceMetric, long NlMtu);
}
