/*
 * Drives AutoOptimizationViewModel from a restarted command state: the quick optimization, the
 * legacy diagnosis with its adapter reset, and the benchmark run with its apply, cancel and
 * failure paths. Each test begins with FreshAsync, which reloads the nested network view model's
 * adapters.
 */
using Avalonia.Headless.XUnit;
using Jalvitec.Core.Interfaces;
using Jalvitec.UI.ViewModels;

namespace Jalvitec.Tests;

public class AutoOptimizationTests : AppTest
{
    private static Task<AutoOptimizationViewModel> FreshAsync() => FreshAsync<AutoOptimizationViewModel>(vm => vm.Network.RefreshAdaptersCommand);

    [AvaloniaFact]
    public async Task QuickOptimizationRestoresTcpMtuAndCleansUp()
    {
        var vm = await FreshAsync();
        await vm.RunQuickOptimizationCommand.ExecuteAsync(null);
        Assert.Contains("再起動", vm.Network.StatusMessage);
        var status = await Get<ITcpTuningService>().GetStatusAsync();
        // After quick optimization the congestion provider is CUBIC, RSC is on, timestamps are off
        // and auto tuning is Normal.
        Assert.Equal(("CUBIC", true, false, "Normal"), (status.CongestionProvider, status.Rsc, status.Timestamps, status.AutoTuningLevel));
        Assert.Contains(await Get<ITcpTuningService>().GetIpv4InterfacesAsync(), i => (i.Alias, i.Mtu) == ("イーサネット", 1500));
        Assert.Equal("イーサネット", vm.Network.SelectedAdapter!.Name);
        Assert.Contains(Log(), e => e.CommandLine == "ipconfig /flushdns");
    }

    [AvaloniaFact]
    public async Task DiagnosisFindsChangedPropertiesUntilTheAdapterIsReset()
    {
        var vm = await FreshAsync();
        await vm.RunLegacyDiagnosticsCommand.ExecuteAsync(null);
        Assert.True(vm.HasLegacyDiagnosticFindings);
        Assert.True(vm.IsAdapterResetRecommended);
        Assert.Contains(vm.LegacyDiagnosticFindings, f => f.Title.Contains("ドライバー"));

        // Resetting advanced properties must clear the reset recommendation on the next diagnosis.
        await vm.ResetAdapterAdvancedPropertiesCommand.ExecuteAsync(null);
        await vm.RunLegacyDiagnosticsCommand.ExecuteAsync(null);
        Assert.False(vm.IsAdapterResetRecommended);
        Assert.DoesNotContain(vm.LegacyDiagnosticFindings, f => f.Title.Contains("オフロード"));
    }

    [AvaloniaFact]
    public async Task BenchmarksEveryCandidatePutsSettingsBackAndAppliesTheWinners()
    {
        var vm = await FreshAsync();
        var tcp = Get<ITcpTuningService>();
        var before = await tcp.GetStatusAsync();
        await vm.RunAllBenchmarksCommand.ExecuteAsync(null);
        // Progress text mentions 45, and there are five auto tuning candidates and five on/off
        // groups, each with exactly one best row.
        Assert.Contains("45", vm.BenchmarkProgressText);
        Assert.Equal(5, vm.AutoTuningRows.Count);
        Assert.Single(vm.AutoTuningRows, r => r.IsBest);
        Assert.Equal(5, vm.BinaryGroups.Count);
        Assert.All(vm.BinaryGroups, g => Assert.Single(g.Rows, r => r.IsBest));
        Assert.StartsWith("TCP タイムスタンプ: ", vm.BinaryGroups[4].RecommendationText);
        // The benchmark tries candidates but must leave the whole status exactly as it found it.
        Assert.Equal(before, await tcp.GetStatusAsync());

        await vm.ApplyRecommendedSettingsCommand.ExecuteAsync(null);
        var after = await tcp.GetStatusAsync();
        // Row 0 of each group is the enabled candidate, so its IsBest must match the applied flag;
        // groups 0 to 4 map to RSC, RSS, BBR2, ECN and timestamps.
        bool Best(int group) => vm.BinaryGroups[group].Rows[0].IsBest;
        Assert.Equal(vm.AutoTuningRows.Single(r => r.IsBest).Level.ToString(), after.AutoTuningLevel);
        Assert.Equal((Best(0), Best(1), Best(2), Best(3), Best(4)), (after.Rsc, after.Rss, after.CongestionProvider == "BBR2", after.Ecn, after.Timestamps));
    }

    [AvaloniaFact]
    public async Task CancelledAndFailedRunsPutSettingsBack()
    {
        var vm = await FreshAsync();
        var tcp = Get<ITcpTuningService>();
        var before = await tcp.GetStatusAsync();
        // Started without awaiting so it can be cancelled once measurement has begun.
        var run = vm.RunAllBenchmarksCommand.ExecuteAsync(null);
        await Until(() => vm.BenchmarkProgressText.StartsWith("計測中"));
        vm.CancelBenchmarkCommand.Execute(null);
        await run;
        Assert.Contains("キャンセル", vm.BenchmarkProgressText);
        Assert.False(vm.CanApplyRecommendedSettings);
        Assert.Equal(before, await tcp.GetStatusAsync());

        var settings = Get<ISettingsService>().Current;
        var url = settings.SpeedTestUrl;
        // Loopback port 1 is not the test server's port, so the speed test fails; the finally puts
        // the working URL back for later tests.
        settings.SpeedTestUrl = "http://127.0.0.1:1/download";
        try
        {
            await vm.RunAllBenchmarksCommand.ExecuteAsync(null);
        }
        finally
        {
            settings.SpeedTestUrl = url;
        }
        Assert.Contains("失敗", vm.BenchmarkProgressText);
        Assert.Equal(before, await tcp.GetStatusAsync());
    }
}
