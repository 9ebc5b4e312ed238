/*
 * Drives the automatic optimization tab, which has three features. The first is a quick one-pass
 * restore of TCP settings plus DNS cleanup and flush. The second is a legacy adapter diagnosis,
 * with an optional reset of the adapter's advanced properties. The third is a benchmark that
 * measures every Auto-Tuning level and then both sides of several on/off features. The DNS view
 * model supplies the selected adapter, the shared status line and the un-gated cleanup and flush
 * steps. Network changes run through the gate from GateViewModel. Benchmark winners stay in
 * _bestLevel and _bestBinary until ApplyRecommendedSettings reads them, and that command is
 * allowed only after a run completes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalvitec.Core.Interfaces;
using Jalvitec.Core.Models;
using Jalvitec.Core.Services;
using Jalvitec.Core.Services.Windows;

namespace Jalvitec.UI.ViewModels;

/// <summary>
/// One card per on/off benchmark. As RunAllBenchmarks builds it, Rows holds the enabled row first
/// and the disabled row second, and at most one row is marked as the winner.
/// </summary>
public sealed record BinaryOptimizationGroup(string Title, string Description, IReadOnlyList<BinaryBenchmarkRow> Rows, string RecommendationText);

public partial class AutoOptimizationViewModel : GateViewModel
{
    // Feature is the netsh name (bbr2 for the congestion provider); ping-judged ones win when lower.
    private sealed record BinaryBenchmark(string Title, string Description, string Feature, bool ByPing);

    /// <summary>
    /// Every Auto-Tuning level is measured in enum order. The returned speeds and AutoTuningRows
    /// are indexed in step with this array.
    /// </summary>
    private static readonly AutoTuningLevel[] Levels = Enum.GetValues<AutoTuningLevel>();

    /// <summary>
    /// This order decides the order of the measurements, of the result cards and of the settings
    /// applied later from _bestBinary.
    /// </summary>
    private static readonly BinaryBenchmark[] Binaries =
    [
        new("RSC — ダウンロード速度", "受信セグメント結合の有効・無効をダウンロード速度で比較します。", "rsc", false),
        new("RSS — ダウンロード速度", "受信側スケーリングの有効・無効をダウンロード速度で比較します。", "rss", false),
        new("BBR2 — ダウンロード負荷時 Ping", "輻輳制御 BBR2 と既定 (CUBIC) をダウンロード中の Ping で比較します。", "bbr2", true),
        new("ECN — ダウンロード負荷時 Ping", "明示的輻輳通知の有効・無効をダウンロード中の Ping で比較します。", "ecncapability", true),
        new("TCP タイムスタンプ — ダウンロード負荷時 Ping", "TCP タイムスタンプの有効・無効をダウンロード中の Ping で比較します。", "timestamps", true),
    ];

    private readonly ITcpTuningService? _tcp;
    private readonly ILegacyNetworkDiagnosticsService? _legacy;
    private readonly INetworkMaintenanceService? _maintenance;
    private readonly IAutoTuningBenchmarkService? _autoTuning;
    private readonly IRscBenchmarkService? _rsc;
    private readonly IBbr2BenchmarkService? _bbr2;
    private readonly ITcpOptionBenchmarkService? _options;
    /// <summary>
    /// Holds a source only while RunAllBenchmarks is running, so CancelBenchmark has something to
    /// cancel. It is cleared in that method's finally block.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Fastest level of the last run. It keeps the enum default until a run finishes, which is why
    /// Apply checks CanApplyRecommendedSettings.
    /// </summary>
    private AutoTuningLevel _bestLevel;
    /// <summary>
    /// One entry per feature, in Binaries order. Enable is true when the enabled measurement (index
    /// 0) won.
    /// </summary>
    private readonly List<(string Feature, bool Enable)> _bestBinary = [];

    [ObservableProperty] private string _legacyDiagnosticsSummary = "";
    [ObservableProperty] private bool _isAdapterResetRecommended;
    [ObservableProperty] private bool _isBenchmarkRunning;
    [ObservableProperty] private string _benchmarkProgressText = "";
    [ObservableProperty] private string _autoTuningSummary = "";
    [ObservableProperty] private string _autoTuningRecommendation = "";
    [ObservableProperty] private bool _canApplyRecommendedSettings;

    public AutoOptimizationViewModel(DnsSettingsViewModel network, INetworkMutationGate gate, ITcpTuningService? tcp = null,
        ILegacyNetworkDiagnosticsService? legacy = null, INetworkMaintenanceService? maintenance = null,
        IAutoTuningBenchmarkService? autoTuning = null, IRscBenchmarkService? rsc = null, IBbr2BenchmarkService? bbr2 = null,
        ITcpOptionBenchmarkService? options = null) : base(gate)
    {
        Network = network;
        (_tcp, _legacy, _maintenance, _autoTuning, _rsc, _bbr2, _options) = (tcp, legacy, maintenance, autoTuning, rsc, bbr2, options);
    }

    public DnsSettingsViewModel Network { get; }
    /// <summary>
    /// Same value as EditBusy. The base class raises change notifications for both names whenever
    /// the gate's busy state changes.
    /// </summary>
    public bool IsBusy => EditBusy;
    public bool IsLegacyDiagnosticsAvailable => _legacy is not null;
    /// <summary>
    /// All five services are required. The four benchmark services take the measurements, and _tcp
    /// is needed later to apply the winners.
    /// </summary>
    public bool IsBenchmarkSupported => _tcp is not null && _autoTuning is not null && _rsc is not null && _bbr2 is not null && _options is not null;
    public ObservableCollection<LegacyNetworkDiagnosticFinding> LegacyDiagnosticFindings { get; } = [];
    /// <summary>
    /// Computed from the collection, so RunLegacyDiagnostics raises its change notification by hand
    /// after filling or clearing the list.
    /// </summary>
    public bool HasLegacyDiagnosticFindings => LegacyDiagnosticFindings.Count > 0;
    public ObservableCollection<AutoTuningBenchmarkRow> AutoTuningRows { get; } = [];
    public ObservableCollection<BinaryOptimizationGroup> BinaryGroups { get; } = [];

    // Runs what the TCP and DNS tabs run, in one pass inside the gate.
    [RelayCommand]
    private async Task RunQuickOptimization()
    {
        // All steps share one entry into the gate. CleanupCoreAsync and FlushCoreAsync are the
        // un-gated cores of the DNS tab's commands, so they do not try to enter it again.
        await GatedAsync(async () =>
        {
            var steps = new List<string>();
            if (_tcp is not null)
            {
                steps.Add(Outcome("TCP スタック", await _tcp.RestoreTcpStackAsync()));
                steps.Add(Outcome("TCP グローバル詳細設定", await _tcp.RestoreTcpGlobalSettingsAsync()));
                steps.Add(Outcome("ACK / Nagle 設定", await _tcp.RestoreTcpAckAsync()));
                // The MTU step runs only when an adapter is selected; without one it is skipped
                // with no message.
                if (Network.SelectedAdapter is { } adapter) steps.Add(Outcome($"{adapter.Name} の MTU 1500", await _tcp.SetMtu1500Async(adapter.Name)));
            }
            steps.Add(await Network.CleanupCoreAsync());
            steps.Add(await Network.FlushCoreAsync());
            // CleanupCoreAsync returns an empty string when its services are absent, and the
            // filter drops it so no stray space appears. The reboot hint is added only when TCP
            // settings were restored.
            Network.StatusMessage = string.Join(" ", steps.Where(s => s.Length > 0)) + (_tcp is null ? "" : " 反映のため PC を再起動してください。");
        });
        // Runs after the gate is released, because cleanup may have removed or renamed adapters.
        await Network.RefreshAdaptersCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task RunLegacyDiagnostics()
    {
        if (_legacy is null) return;
        if (Network.SelectedAdapter is not { } adapter)
        {
            LegacyDiagnosticsSummary = "アダプタを選択してください。";
            return;
        }
        // Old findings and the reset flag are cleared before the call, so a failed diagnosis
        // leaves an empty list rather than stale results.
        LegacyDiagnosticFindings.Clear();
        IsAdapterResetRecommended = false;
        try
        {
            var report = await _legacy.DiagnoseAsync(adapter.Name);
            foreach (var finding in report.Findings) LegacyDiagnosticFindings.Add(finding);
            IsAdapterResetRecommended = report.AdapterResetRecommended;
            LegacyDiagnosticsSummary = report.Findings.Count == 0
                ? $"{adapter.Name}: 気になる点は見つかりませんでした。"
                : $"{adapter.Name}: {report.Findings.Count} 件の項目が見つかりました。";
        }
        catch (Exception ex)
        {
            LegacyDiagnosticsSummary = $"診断できませんでした: {ex.Message}";
        }
        // Raised on every path, including failure, because the list was cleared at the start.
        OnPropertyChanged(nameof(HasLegacyDiagnosticFindings));
    }

    [RelayCommand]
    private async Task ResetAdapterAdvancedProperties()
    {
        // Does nothing, with no message, when the maintenance service or a selected adapter is
        // missing.
        if (_maintenance is null || Network.SelectedAdapter is not { } adapter) return;
        await GatedAsync(async () =>
        {
            var result = await _maintenance.ResetAdapterAdvancedPropertiesAsync(adapter.Name);
            LegacyDiagnosticsSummary = Outcome($"{adapter.Name} の詳細設定を工場出荷値へ戻す", result);
            // The reset recommendation goes away only after a successful reset; after a failure it
            // stays so the user can try again.
            if (result.Success) IsAdapterResetRecommended = false;
        });
    }

    [RelayCommand]
    private async Task RunAllBenchmarks()
    {
        if (!IsBenchmarkSupported) return;
        // The source is stored for CancelBenchmark and disposed when the method returns. The
        // finally block nulls the field before that disposal, so a late cancel never reaches a
        // disposed source.
        using var cancellation = _cancellation = new CancellationTokenSource();
        IsBenchmarkRunning = true;
        // Earlier results are wiped and applying is blocked until this run completes, so a
        // cancelled or failed run leaves nothing to apply.
        CanApplyRecommendedSettings = false;
        AutoTuningRows.Clear();
        BinaryGroups.Clear();
        _bestBinary.Clear();
        AutoTuningSummary = AutoTuningRecommendation = "";
        // Each level, and each side of each feature, is measured WindowsBenchmarkService.Runs
        // times. Example: 5 levels and Runs = 3 would give (5 + 5 × 2) × 3 = 45. The counter
        // advances once per progress report, so it reaches total only if each service reports once
        // per measurement.
        var (done, total) = (0, (Levels.Length + Binaries.Length * 2) * WindowsBenchmarkService.Runs);
        // Progress<T> captures the current synchronization context when it is created and posts
        // each report there. When the command starts on the UI thread, the label and done are
        // updated on that thread.
        var progress = new Progress<string>(label => BenchmarkProgressText = $"計測中 ({++done}/{total}): {label}");
        try
        {
            await GatedAsync(async () =>
            {
                // speeds[i] is the download speed measured for Levels[i].
                var speeds = await _autoTuning!.RunAsync(Levels, progress, cancellation.Token);
                var best = Best(speeds, false);
                _bestLevel = Levels[best];
                // Example: speeds [80.2, 95.4, 95.4] give best = 1, the first of the tie, so only
                // that row is marked.
                for (var i = 0; i < Levels.Length; i++) AutoTuningRows.Add(new(Levels[i], $"{speeds[i]:F1} Mbps", i == best));
                AutoTuningSummary = $"最速は {_bestLevel} ({speeds[best]:F1} Mbps) でした。";
                AutoTuningRecommendation = $"Auto-Tuning: {_bestLevel} を推奨";
                foreach (var b in Binaries)
                {
                    // RSC and BBR2 have their own services; the remaining features share the
                    // option service, keyed by their netsh name.
                    var results = b.Feature switch
                    {
                        "rsc" => await _rsc!.RunAsync(progress, cancellation.Token),
                        "bbr2" => await _bbr2!.RunAsync(progress, cancellation.Token),
                        _ => await _options!.RunAsync(b.Feature, progress, cancellation.Token),
                    };
                    // Each result list is [enabled, disabled]. Example: a ping feature with [30.0,
                    // 42.5] ms picks index 0, so enabling it is recommended.
                    var winner = Best(results, b.ByPing);
                    _bestBinary.Add((b.Feature, winner == 0));
                    var unit = b.ByPing ? "ms" : "Mbps";
                    // The recommendation label takes the title text before the " — " separator;
                    // for example, the RSS card gives "RSS: … を推奨".
                    BinaryGroups.Add(new(b.Title, b.Description,
                        [new("有効", $"{results[0]:F1} {unit}", winner == 0), new("無効", $"{results[1]:F1} {unit}", winner == 1)],
                        $"{b.Title.Split(" — ")[0]}: {(winner == 0 ? "有効" : "無効")} を推奨"));
                }
            });
            // Applying becomes possible only here, after every measurement has finished;
            // cancellation and errors skip this line.
            BenchmarkProgressText = $"計測が完了しました ({total} 回)。設定は計測前の状態に戻しています。";
            CanApplyRecommendedSettings = true;
        }
        catch (OperationCanceledException)
        {
            BenchmarkProgressText = "計測をキャンセルしました。設定は計測前の状態に戻しました。";
        }
        catch (Exception ex)
        {
            BenchmarkProgressText = $"計測に失敗しました: {ex.Message} 設定は計測前の状態に戻しました。";
        }
        finally
        {
            IsBenchmarkRunning = false;
            // Cleared before the using declaration disposes the source, so CancelBenchmark
            // afterwards sees null.
            _cancellation = null;
        }
    }

    // Index of the winner: the highest speed, or the lowest ping; the first on a tie.
    private static int Best(IReadOnlyList<double> results, bool lowerWins) =>
        results.Select((r, i) => (r, i)).OrderBy(x => lowerWins ? x.r : -x.r).First().i;

    [RelayCommand]
    private void CancelBenchmark() => _cancellation?.Cancel();

    [RelayCommand]
    private async Task ApplyRecommendedSettings()
    {
        // Both checks are needed, because before a completed run _bestLevel is only the enum
        // default and _bestBinary is empty.
        if (_tcp is null || !CanApplyRecommendedSettings) return;
        await GatedAsync(async () =>
        {
            // Sets the Auto-Tuning level first, then each feature in benchmark order. BBR2 uses
            // its own setter, and the other features use the global feature setter with their
            // netsh name.
            var results = new List<CommandResult> { await _tcp.SetAutoTuningLevelAsync(_bestLevel) };
            foreach (var (feature, enable) in _bestBinary)
                results.Add(feature == "bbr2" ? await _tcp.SetBbr2Async(enable) : await _tcp.SetGlobalFeatureAsync(feature, enable));
            BenchmarkProgressText = Outcome("推奨設定の一括適用", CommandExecutorExtensions.Combine(results));
        });
    }
}
