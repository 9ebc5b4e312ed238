using Jalvitec.Core.Models;

namespace Jalvitec.Core.Interfaces;

public interface INetworkAdapterService
{
    Task<IReadOnlyList<NetworkAdapterInfo>> GetAdaptersAsync();
    Task<NetworkAdapterDetails?> GetDetailsAsync(string adapterName);
}

public interface IDnsConfigurationService
{
    Task<CommandResult> SetDnsServersAsync(string adapterName, IReadOnlyList<string> servers);
    Task<CommandResult> ResetToDhcpAsync(string adapterName);
}

public interface IDohConfigurationService
{
    Task<bool> IsEnabledAsync(IReadOnlyList<string> servers, string template);
    Task<CommandResult> SetAsync(string server, string template, bool enable);
}

public interface IDotConfigurationService
{
    Task<CommandResult> SetAsync(string server, string host, bool enable);
}

public interface IDnsCacheService
{
    Task<CommandResult> FlushAsync();
}

public interface IGhostAdapterService
{
    // Removes every network device that is not present; the name and result of each device.
    Task<IReadOnlyList<(string Name, CommandResult Result)>> RemoveDisconnectedAsync();
}

public interface INetworkAdapterNameService
{
    Task<CommandResult> RenameAsync(string adapterName, string newName);
}

public interface INetworkDiagnosticsService
{
    // One round-trip time in ms for each echo, null where none came back.
    Task<IReadOnlyList<long?>> PingAsync(string target, int count);
    Task<IReadOnlyList<TraceRouteHop>> TraceRouteAsync(string target);
}
