/*
 * Runs the maintenance tab's three network reset commands, each inside the shared gate. One status
 * line shows the latest result.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalvitec.Core.Interfaces;
using Jalvitec.Core.Models;

namespace Jalvitec.UI.ViewModels;

public partial class MaintenanceViewModel(INetworkMaintenanceService maintenance, INetworkMutationGate gate) : GateViewModel(gate)
{
    [ObservableProperty] private string _statusText = "";

    public bool IsBusy => EditBusy;

    [RelayCommand]
    private Task ResetWinsock() => ResetAsync("Winsock のリセット", maintenance.ResetWinsockAsync);

    [RelayCommand]
    private Task ResetIpStack() => ResetAsync("IP スタックのリセット", maintenance.ResetIpStackAsync);

    [RelayCommand]
    private Task ResetNetworkComponents() => ResetAsync("ネットワークコンポーネントの全初期化", maintenance.ResetNetworkComponentsAsync);

    /// <summary>
    /// Each reset awaits its service call inside the gate. The reboot hint is added only after a
    /// success.
    /// </summary>
    private Task ResetAsync(string label, Func<Task<CommandResult>> reset) => GatedAsync(async () =>
    {
        var result = await reset();
        StatusText = Outcome(label, result) + (result.Success ? " 反映には PC の再起動が必要です。" : "");
    });
}
