using Jalvitec.Core.Models;

namespace Jalvitec.Core.Interfaces;

public interface ICommandExecutor
{
    event EventHandler<CommandResult>? CommandExecuted;
    Task<CommandResult> RunAsync(string fileName, params string[] arguments);
}

public interface ISettingsService
{
    AppSettings Current { get; }
}

// One change to the network at a time.
public interface INetworkMutationGate
{
    bool IsBusy { get; }
    event EventHandler? BusyChanged;
    Task<IDisposable> EnterAsync();
}
