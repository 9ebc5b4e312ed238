/*
 * Exercises TcpTuningViewModel from a restarted state: status mapping, BBR2 and global feature
 * switches, the restore commands, auto tuning, MTU reset per interface and waiting on the mutation
 * gate. FreshAsync awaits RefreshStatusCommand so the labels are settled before each test.
 */
using Avalonia.Headless.XUnit;
using Jalvitec.Core.Interfaces;
using Jalvitec.UI.ViewModels;

namespace Jalvitec.Tests;

public class TcpTuningTests : AppTest
{
    private static Task<TcpTuningViewModel> FreshAsync() => FreshAsync<TcpTuningViewModel>(vm => vm.RefreshStatusCommand);

    [AvaloniaFact]
    public async Task ReadsTheStatusAndSwitchesBbr2AndGlobalFeatures()
    {
        var vm = await FreshAsync();
        // The initial state is CUBIC, RSC off, ECN on and auto tuning Disabled, while Fast Open
        // always shows the fixed unsupported text.
        Assert.Equal(("CUBIC", "無効", "有効", "取得非対応"), (vm.Bbr2StatusText, vm.RscStatusText, vm.EcnStatusText, vm.FastOpenStatusText));
        Assert.Equal(AutoTuningLevel.Disabled, vm.SelectedReceiveWindowAutoTuningLevel);

        await vm.EnableBbr2Command.ExecuteAsync(null);
        Assert.Equal("BBR2", vm.Bbr2StatusText);
        // Enabling BBR2 also runs an IPv6 loopbacklargemtu=disable command, which must have
        // succeeded.
        Assert.Contains(Log(), e => e.Success && e.CommandLine == "netsh int ipv6 set global loopbacklargemtu=disable");
        await vm.DisableBbr2Command.ExecuteAsync(null);
        Assert.Equal("CUBIC", vm.Bbr2StatusText);

        // Parameters use the Feature:True form that the view passes.
        await vm.SetTcpGlobalFeatureCommand.ExecuteAsync("Rsc:True");
        await vm.SetTcpGlobalFeatureCommand.ExecuteAsync("EcnCapability:False");
        Assert.Equal(("有効", "無効"), (vm.RscStatusText, vm.EcnStatusText));
        Assert.Contains("完了", vm.StatusText);
    }

    [AvaloniaFact]
    public async Task RestoresAndAutoTuningLevelShowInTheStatus()
    {
        var vm = await FreshAsync();
        await vm.RestoreTcpStackCommand.ExecuteAsync(null);
        // A full stack restore turns RSC and RSS on and sets auto tuning back to Normal.
        Assert.Equal(("有効", "有効", "Normal"), (vm.RscStatusText, vm.RssStatusText, vm.RspStatusText));
        await vm.SetTcpGlobalFeatureCommand.ExecuteAsync("Timestamps:True");
        await vm.RestoreTcpGlobalSettingsCommand.ExecuteAsync(null);
        Assert.Equal("無効", vm.TimestampsStatusText);
        await vm.RestoreTcpAckCommand.ExecuteAsync(null);
        Assert.Contains("完了", vm.StatusText);

        vm.SelectedReceiveWindowAutoTuningLevel = AutoTuningLevel.Experimental;
        await vm.SetTcpReceiveWindowAutoTuningCommand.ExecuteAsync(null);
        Assert.Equal("Experimental", vm.RspStatusText);

        await vm.RefreshCommand.ExecuteAsync(null);
        // The raw output spells the level in lowercase.
        Assert.Contains("experimental", vm.RawOutputText);
    }

    [AvaloniaFact]
    public async Task SetsMtu1500OnTheChosenInterface()
    {
        var vm = await FreshAsync();
        await vm.RefreshAdaptersForMtuCommand.ExecuteAsync(null);
        // With no interface chosen, the command only asks for a selection.
        vm.SelectedAdapterForMtu = null;
        await vm.ApplyMtu1500ForAdapterCommand.ExecuteAsync(null);
        Assert.Contains("選択", vm.Ipv4MtuStatusText);

        vm.SelectedAdapterForMtu = vm.AdaptersForMtu.Single(r => r.InterfaceAlias == "イーサネット 2");
        Assert.Contains("MTU 1400", vm.SelectedAdapterForMtu.DisplayName);
        await vm.ApplyMtu1500ForAdapterCommand.ExecuteAsync(null);
        // The row is rebuilt after the change and selected again by alias, so it now shows 1500.
        Assert.Contains("MTU 1500", vm.SelectedAdapterForMtu!.DisplayName);
        Assert.False(vm.Ipv4MtuBusy);
    }

    [AvaloniaFact]
    public async Task EditsWaitWhileAnotherChangeHoldsTheGate()
    {
        var vm = await FreshAsync();
        // Holding the gate from outside makes EditBusy true and keeps the edit from running.
        var hold = await Get<INetworkMutationGate>().EnterAsync();
        await Until(() => vm.EditBusy);
        var edit = vm.EnableBbr2Command.ExecuteAsync(null);
        var logged = Logged("congestionprovider=bbr2");
        // After 300 ms no bbr2 command has been logged; it runs only once the hold is disposed.
        await Task.Delay(300);
        Assert.Equal(logged, Logged("congestionprovider=bbr2"));
        hold.Dispose();
        await edit;
        Assert.Equal("BBR2", vm.Bbr2StatusText);
        Assert.False(vm.EditBusy);
    }
}
