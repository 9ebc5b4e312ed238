using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Jalvitec.Core.Interfaces;
using Jalvitec.Core.Models;

namespace Jalvitec.UI.ViewModels;

// Base of the view models that change the network: each change runs inside the gate, and
// EditBusy (IsBusy where the view binds that name) follows it.
public abstract class GateViewModel : ObservableObject
{
    protected GateViewModel(INetworkMutationGate gate)
    {
        Gate = gate;
        gate.BusyChanged += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            OnPropertyChanged(nameof(EditBusy));
            OnPropertyChanged("IsBusy");
        });
    }

    protected INetworkMutationGate Gate { get; }

    public bool EditBusy => Gate.IsBusy;

    protected async Task GatedAsync(Func<Task> change)
    {
        using (await Gate.EnterAsync()) await change();
    }

    protected static string Outcome(string label, CommandResult result) =>
        result.Success ? $"{label}: 完了しました。" : $"{label}: 失敗しました ({(result.Error.Length > 0 ? result.Error : $"終了コード {result.ExitCode}")})。";
}
