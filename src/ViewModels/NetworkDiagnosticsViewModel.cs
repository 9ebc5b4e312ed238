/*
 * Runs ping and traceroute against a host that is typed in or picked from the presets. These reads
 * bypass the network-change gate and use their own IsBusy flag and message line. RunAsync trims
 * and checks the target, marks the run busy, and turns any exception into a message naming the
 * host.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalvitec.Core.Interfaces;
using Jalvitec.Core.Models;

namespace Jalvitec.UI.ViewModels;

public partial class NetworkDiagnosticsViewModel(INetworkDiagnosticsService diagnostics) : ObservableObject
{
    private const int Echoes = 4;

    [ObservableProperty] private NetworkDiagnosticTargetPreset? _selectedManualPreset;
    [ObservableProperty] private string _target = "";
    [ObservableProperty] private string _busyMessage = "";
    [ObservableProperty] private string _pingResult = "";
    [ObservableProperty] private bool _isBusy;

    public IReadOnlyList<NetworkDiagnosticTargetPreset> ManualPresets { get; } =
    [
        new("Cloudflare DNS", "1.1.1.1"),
        new("Google Public DNS", "8.8.8.8"),
        new("Quad9 DNS", "9.9.9.9"),
        new("example.com", "example.com"),
    ];

    public ObservableCollection<TraceRouteHop> TraceRouteHops { get; } = [];

    partial void OnSelectedManualPresetChanged(NetworkDiagnosticTargetPreset? value)
    {
        // Clearing the preset keeps whatever target is already typed.
        if (value is not null) Target = value.Target;
    }

    [RelayCommand]
    private Task RunPing() => RunAsync("Ping を実行中…", async target =>
    {
        // Example: times [12, null, 14, 13] give sent 4, received 3, loss 100 × 1 / 4 = 25% and an
        // average of 13.0 ms. The loss uses integer division, so fractions are truncated.
        var times = await diagnostics.PingAsync(target, Echoes);
        var replies = times.OfType<long>().ToList();
        PingResult = string.Join("\n", times.Select((t, i) => $"#{i + 1}: " + (t is { } ms ? $"{ms} ms" : "タイムアウト"))) +
            $"\n送信 {times.Count} / 受信 {replies.Count} / 損失 {100 * (times.Count - replies.Count) / times.Count}%" +
            (replies.Count > 0 ? $" / 平均 {replies.Average():F1} ms" : "");
    });

    [RelayCommand]
    private Task RunTraceRoute() => RunAsync("トレースルートを実行中…", async target =>
    {
        // Hops from the previous trace are cleared before the call, so a failed trace leaves the
        // list empty.
        TraceRouteHops.Clear();
        foreach (var hop in await diagnostics.TraceRouteAsync(target)) TraceRouteHops.Add(hop);
    });

    private async Task RunAsync(string busyMessage, Func<string, Task> run)
    {
        var target = Target.Trim();
        if (target.Length == 0)
        {
            BusyMessage = "対象ホストを入力してください。";
            return;
        }
        IsBusy = true;
        BusyMessage = busyMessage;
        try
        {
            await run(target);
            BusyMessage = "";
        }
        catch (Exception ex)
        {
            // Uses the inner exception's message when there is one, otherwise the exception's own.
            BusyMessage = $"{target} に到達できませんでした: {(ex.InnerException ?? ex).Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
