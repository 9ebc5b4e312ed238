using System.Diagnostics;
using Jalvitec.Core.Interfaces;
using Jalvitec.Core.Models;

namespace Jalvitec.Core.Services.Windows;

public sealed class WindowsDownloadSpeedMeasurementService(ISettingsService settings) : IDownloadSpeedMeasurementService
{
    private static readonly HttpClient Client = new();

    public async Task<double> MeasureMbpsAsync(CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew();
        var body = await Client.GetByteArrayAsync(settings.Current.SpeedTestUrl, cancellationToken);
        return body.Length * 8 / watch.Elapsed.TotalSeconds / 1_000_000;
    }
}

public sealed class WindowsLoadedPingMeasurementService(ISettingsService settings, IDownloadSpeedMeasurementService download,
    INetworkDiagnosticsService diagnostics) : ILoadedPingMeasurementService
{
    private const int Echoes = 5;

    // The median reply time while a download runs.
    public async Task<double> MeasureMsAsync(CancellationToken cancellationToken)
    {
        var load = download.MeasureMbpsAsync(cancellationToken);
        var target = settings.Current.PingTarget;
        var replies = (await diagnostics.PingAsync(target, Echoes)).OfType<long>().Order().ToList();
        await load;
        if (replies.Count == 0) throw new InvalidOperationException($"{target} から Ping の応答がありません。");
        return replies[replies.Count / 2];
    }
}

// Applies each candidate, measures it Runs times and puts the setting back as it found it,
// also when a run is cancelled or fails.
public abstract class WindowsBenchmarkService(ITcpTuningService tcp)
{
    public const int Runs = 3;
    protected readonly ITcpTuningService Tcp = tcp;

    protected async Task<IReadOnlyList<double>> MeasureAsync<T>(IReadOnlyList<T> candidates, Func<TcpStatus, T> current,
        Func<T, Task<CommandResult>> apply, Func<T, string> label, Func<CancellationToken, Task<double>> measure,
        IProgress<string> progress, CancellationToken cancellationToken)
    {
        var original = current(await Tcp.GetStatusAsync());
        try
        {
            var means = new List<double>();
            foreach (var candidate in candidates)
            {
                var applied = await apply(candidate);
                if (!applied.Success) throw new InvalidOperationException(applied.Error);
                var sum = 0.0;
                for (var run = 1; run <= Runs; run++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    progress.Report($"{label(candidate)} ({run}/{Runs})");
                    sum += await measure(cancellationToken);
                }
                means.Add(sum / Runs);
            }
            return means;
        }
        finally
        {
            await apply(original);
        }
    }

    protected static readonly bool[] OnOff = [true, false];

    protected static string State(bool on) => on ? "有効" : "無効";
}

public sealed class WindowsAutoTuningBenchmarkService(ITcpTuningService tcp, IDownloadSpeedMeasurementService download)
    : WindowsBenchmarkService(tcp), IAutoTuningBenchmarkService
{
    public Task<IReadOnlyList<double>> RunAsync(IReadOnlyList<AutoTuningLevel> levels, IProgress<string> progress, CancellationToken cancellationToken) =>
        MeasureAsync(levels, s => Enum.Parse<AutoTuningLevel>(s.AutoTuningLevel, true), Tcp.SetAutoTuningLevelAsync,
            l => $"Auto-Tuning {l}", download.MeasureMbpsAsync, progress, cancellationToken);
}

public sealed class WindowsRscBenchmarkService(ITcpTuningService tcp, IDownloadSpeedMeasurementService download)
    : WindowsBenchmarkService(tcp), IRscBenchmarkService
{
    public Task<IReadOnlyList<double>> RunAsync(IProgress<string> progress, CancellationToken cancellationToken) =>
        MeasureAsync(OnOff, s => s.Rsc, on => Tcp.SetGlobalFeatureAsync("rsc", on), on => $"RSC {State(on)}",
            download.MeasureMbpsAsync, progress, cancellationToken);
}

public sealed class WindowsBbr2BenchmarkService(ITcpTuningService tcp, ILoadedPingMeasurementService ping)
    : WindowsBenchmarkService(tcp), IBbr2BenchmarkService
{
    public Task<IReadOnlyList<double>> RunAsync(IProgress<string> progress, CancellationToken cancellationToken) =>
        MeasureAsync(OnOff, s => s.CongestionProvider.Equals("BBR2", StringComparison.OrdinalIgnoreCase), Tcp.SetBbr2Async,
            on => $"BBR2 {State(on)}", ping.MeasureMsAsync, progress, cancellationToken);
}

public sealed class WindowsTcpOptionBenchmarkService(ITcpTuningService tcp, IDownloadSpeedMeasurementService download,
    ILoadedPingMeasurementService ping) : WindowsBenchmarkService(tcp), ITcpOptionBenchmarkService
{
    // RSS is judged by download speed, ECN and timestamps by ping under load.
    public Task<IReadOnlyList<double>> RunAsync(string feature, IProgress<string> progress, CancellationToken cancellationToken) =>
        MeasureAsync(OnOff, s => feature switch { "rss" => s.Rss, "ecncapability" => s.Ecn, _ => s.Timestamps },
            on => Tcp.SetGlobalFeatureAsync(feature, on), on => $"{feature} {State(on)}",
            feature == "rss" ? download.MeasureMbpsAsync : ping.MeasureMsAsync, progress, cancellationToken);
}
