/*
 * Runs ping and trace route from NetworkDiagnosticsViewModel against loopback, and checks how a
 * blank or unresolvable target is reported.
 */
using Avalonia.Headless.XUnit;
using Jalvitec.UI.ViewModels;

namespace Jalvitec.Tests;

public class DiagnosticsTests : AppTest
{
    [AvaloniaFact]
    public async Task PingsAndTracesLoopback()
    {
        var vm = Get<NetworkDiagnosticsViewModel>();
        // Choosing a preset copies its target into Target.
        vm.SelectedManualPreset = vm.ManualPresets[1];
        Assert.Equal(vm.ManualPresets[1].Target, vm.Target);

        vm.Target = "127.0.0.1";
        await vm.RunPingCommand.ExecuteAsync(null);
        Assert.Contains("損失 0%", vm.PingResult);
        await vm.RunTraceRouteCommand.ExecuteAsync(null);
        Assert.Equal(("127.0.0.1", 1), (vm.TraceRouteHops.Single().Address, vm.TraceRouteHops.Single().HopNumber));
    }

    [AvaloniaFact]
    public async Task RefusesAnEmptyTargetAndReportsOneThatCannotResolve()
    {
        var vm = Get<NetworkDiagnosticsViewModel>();
        // A blank target is refused with a message asking for input, and PingResult stays empty.
        vm.Target = " ";
        vm.PingResult = "";
        await vm.RunPingCommand.ExecuteAsync(null);
        Assert.Contains("入力", vm.BusyMessage);
        Assert.Empty(vm.PingResult);

        // Too long to be a host name, so no query leaves this machine.
        vm.Target = new string('a', 300) + ".invalid";
        await vm.RunTraceRouteCommand.ExecuteAsync(null);
        Assert.Contains("到達できませんでした", vm.BusyMessage);
        // IsBusy must be false again after the failed trace.
        Assert.False(vm.IsBusy);
    }
}
