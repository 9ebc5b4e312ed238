using Jalvitec.Core.Models;

namespace Jalvitec.Core.Interfaces;

public enum AutoTuningLevel { Disabled, HighlyRestricted, Restricted, Normal, Experimental }

public interface ITcpTuningService
{
    Task<TcpStatus> GetStatusAsync();
    Task<CommandResult> SetBbr2Async(bool enable);
    Task<CommandResult> RestoreTcpStackAsync();
    Task<CommandResult> RestoreTcpGlobalSettingsAsync();
    Task<CommandResult> RestoreTcpAckAsync();
    Task<CommandResult> SetAutoTuningLevelAsync(AutoTuningLevel level);
    // feature is the netsh name: rsc, ecncapability, timestamps, rss, fastopen.
    Task<CommandResult> SetGlobalFeatureAsync(string feature, bool enable);
    // NlMtu is a uint: the loopback interface reports 4294967295.
    Task<IReadOnlyList<(string Alias, int Metric, long Mtu)>> GetIpv4InterfacesAsync();
    Task<CommandResult> SetMtu1500Async(string interfaceAlias);
    Task<CommandResult> ShowGlobalAsync();
}

public interface INetworkMaintenanceService
{
    Task<CommandResult> ResetWinsockAsync();
    Task<CommandResult> ResetIpStackAsync();
    Task<CommandResult> ResetNetworkComponentsAsync();
    Task<CommandResult> ResetAdapterAdvancedPropertiesAsync(string adapterName);
}

public interface ILegacyNetworkDiagnosticsService
{
    Task<LegacyNetworkDiagnosticReport> DiagnoseAsync(string adapterName);
}

public interface IDownloadSpeedMeasurementService
{
    Task<double> MeasureMbpsAsync(CancellationToken cancellationToken);
}

public interface ILoadedPingMeasurementService
{
    Task<double> MeasureMsAsync(CancellationToken cancellationToken);
}

// Each benchmark reports a label as each run starts, gives the mean result of each candidate
// (in the order of its candidates) and puts the setting back as it found it.
public interface IAutoTuningBenchmarkService
{
    Task<IReadOnlyList<double>> RunAsync(IReadOnlyList<AutoTuningLevel> levels, IProgress<string> progress, CancellationToken cancellationToken);
}

public interface IRscBenchmarkService
{
    Task<IReadOnlyList<double>> RunAsync(IProgress<string> progress, CancellationToken cancellationToken);
}

public interface IBbr2BenchmarkService
{
    Task<IReadOnlyList<double>> RunAsync(IProgress<string> progress, CancellationToken cancellationToken);
}

public interface ITcpOptionBenchmarkService
{
    // feature: rss (download speed), ecncapability or timestamps (loaded ping).
    Task<IReadOnlyList<double>> RunAsync(string feature, IProgress<string> progress, CancellationToken cancellationToken);
}
