using System.Globalization;
using Jalvitec.Core.Interfaces;
using Jalvitec.Core.Models;
using static Jalvitec.Core.Services.CommandExecutorExtensions;

namespace Jalvitec.Core.Services.Windows;

public sealed class WindowsNetworkMaintenanceService(ICommandExecutor executor) : INetworkMaintenanceService
{
    public Task<CommandResult> ResetWinsockAsync() => executor.RunAsync("netsh", "winsock", "reset");

    public Task<CommandResult> ResetIpStackAsync() => executor.RunAsync("netsh", "int", "ip", "reset");

    public Task<CommandResult> ResetNetworkComponentsAsync() => executor.RunAsync("netcfg", "-d");

    public Task<CommandResult> ResetAdapterAdvancedPropertiesAsync(string adapterName) =>
        executor.RunPowerShellAsync($"Reset-NetAdapterAdvancedProperty -Name {Quote(adapterName)} -DisplayName '*'");
}

// Reads only: nothing here changes a setting.
public sealed class WindowsLegacyNetworkDiagnosticsService(ICommandExecutor executor) : ILegacyNetworkDiagnosticsService
{
    private const int OldDriverYears = 3;

    public async Task<LegacyNetworkDiagnosticReport> DiagnoseAsync(string adapterName)
    {
        var name = Quote(adapterName);
        var d = await executor.QueryJsonAsync<DiagnosticsJson>(
            $"$a = Get-NetAdapter -Name {name}; $s = Get-NetAdapterStatistics -Name {name}; [pscustomobject]@{{ " +
            "ReceivedPacketErrors = $s.ReceivedPacketErrors; ReceivedDiscardedPackets = $s.ReceivedDiscardedPackets; " +
            "OutboundPacketErrors = $s.OutboundPacketErrors; OutboundDiscardedPackets = $s.OutboundDiscardedPackets; DriverDate = $a.DriverDate; " +
            "ProblemDevices = @(Get-PnpDevice -PresentOnly -Status ERROR -ErrorAction SilentlyContinue | ForEach-Object { $_.FriendlyName }); " +
            "DisconnectedDevices = @(Get-PnpDevice -Class Net | Where-Object { -not $_.Present } | ForEach-Object { $_.FriendlyName }); " +
            $"ChangedProperties = @(Get-NetAdapterAdvancedProperty -Name {name} | Where-Object {{ $_.DisplayName -match 'Offload|Send|オフロード|送信' -and " +
            "$_.DefaultDisplayValue -and $_.DisplayValue -ne $_.DefaultDisplayValue } | ForEach-Object { \"$($_.DisplayName): $($_.DisplayValue) (既定: $($_.DefaultDisplayValue))\" }) } | ConvertTo-Json");

        var findings = new List<LegacyNetworkDiagnosticFinding>();
        if (d.ReceivedPacketErrors + d.ReceivedDiscardedPackets + d.OutboundPacketErrors + d.OutboundDiscardedPackets > 0)
            findings.Add(new(DiagnosticSeverity.Warning, "エラー・破棄パケットがあります",
                $"受信エラー {d.ReceivedPacketErrors} / 受信破棄 {d.ReceivedDiscardedPackets} / 送信エラー {d.OutboundPacketErrors} / 送信破棄 {d.OutboundDiscardedPackets}",
                "LAN ケーブル・接続先のポート・ドライバーを確認してください。"));
        if (DateTime.TryParse(d.DriverDate, CultureInfo.InvariantCulture, out var date) && date < DateTime.Now.AddYears(-OldDriverYears))
            findings.Add(new(DiagnosticSeverity.Warning, "ドライバーが古い可能性があります", $"ドライバー日付: {d.DriverDate}",
                "メーカーの最新ドライバーへの更新を検討してください。"));
        if (d.ProblemDevices.Length > 0)
            findings.Add(new(DiagnosticSeverity.Warning, "問題のあるデバイスがあります", string.Join(", ", d.ProblemDevices),
                "デバイス マネージャーで状態を確認してください。"));
        if (d.DisconnectedDevices.Length > 0)
            findings.Add(new(DiagnosticSeverity.Info, "切断済みのネットワークデバイスが登録されています", string.Join(", ", d.DisconnectedDevices),
                "「DNS 設定」の「接続名の連番を整理」で削除できます。"));
        if (d.ChangedProperties.Length > 0)
            findings.Add(new(DiagnosticSeverity.Warning, "送信・オフロード設定が既定値から変更されています", string.Join("\n", d.ChangedProperties),
                "下の「選択中NICの詳細設定を工場出荷値へ戻す」で既定値に戻せます。"));
        return new(findings, d.ChangedProperties.Length > 0);
    }

    private sealed record DiagnosticsJson(long ReceivedPacketErrors, long ReceivedDiscardedPackets, long OutboundPacketErrors,
        long OutboundDiscardedPackets, string? DriverDate, string[] ProblemDevices, string[] DisconnectedDevices, string[] ChangedProperties);
}
