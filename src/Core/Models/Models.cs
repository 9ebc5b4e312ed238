namespace Jalvitec.Core.Models;

public sealed record CommandResult(string CommandLine, int ExitCode, string Output, string Error)
{
    public bool Success => ExitCode == 0;
}

public sealed class AppSettings
{
    public string SpeedTestUrl { get; set; } = "https://speed.cloudflare.com/__down?bytes=5000000";
    public string PingTarget { get; set; } = "1.1.1.1";
    public string UpdateCheckUrl { get; set; } = "";
}

public sealed record NetworkAdapterInfo(string Name, bool IsEnabled, IReadOnlyList<string> Ipv4DnsServers, IReadOnlyList<string> Ipv6DnsServers);

public sealed record NetworkAdapterDetails(string? MacAddress, string? LinkSpeed);

public sealed record DnsProviderPreset(string Name, string Description, IReadOnlyList<string> Ipv4Servers, IReadOnlyList<string> Ipv6Servers, string? DohTemplate, string? DotHost);

public sealed record NetworkDiagnosticTargetPreset(string DisplayLabel, string Target);

public sealed record TraceRouteHop(int HopNumber, string? Address, double? RoundTripTime);

public sealed record TcpStatus(string CongestionProvider, bool Rsc, bool Ecn, bool Timestamps, bool Rss, string AutoTuningLevel);

public enum DiagnosticSeverity { Info, Warning }

public sealed record LegacyNetworkDiagnosticFinding(DiagnosticSeverity Severity, string Title, string Detail, string? Recommendation)
{
    public string SeverityIcon => Severity == DiagnosticSeverity.Warning ? "⚠" : "ℹ";
    public bool HasRecommendation => !string.IsNullOrEmpty(Recommendation);
}

public sealed record LegacyNetworkDiagnosticReport(IReadOnlyList<LegacyNetworkDiagnosticFinding> Findings, bool AdapterResetRecommended);
