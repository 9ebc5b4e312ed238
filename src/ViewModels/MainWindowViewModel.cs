/*
 * Collects the tab view models for the main window and keeps a log of every command the executor
 * runs, newest first. The TCP tuning and maintenance view models may be null, and TcpVisible tells
 * the view whether the TCP tab exists.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using Jalvitec.Core.Interfaces;

namespace Jalvitec.UI.ViewModels;

public sealed class MainWindowViewModel
{
    // TcpTuning and Maintenance are registered only in the Windows set.
    public MainWindowViewModel(ICommandExecutor executor, DnsSettingsViewModel dnsSettings, AutoOptimizationViewModel autoOptimization,
        NetworkDiagnosticsViewModel networkDiagnostics, VersionViewModel version, TcpTuningViewModel? tcpTuning = null,
        MaintenanceViewModel? maintenance = null)
    {
        DnsSettings = dnsSettings;
        AutoOptimization = autoOptimization;
        NetworkDiagnostics = networkDiagnostics;
        Version = version;
        TcpTuning = tcpTuning;
        Maintenance = maintenance;
        // Newest first, so that the latest result is in sight in the small log panel.
        executor.CommandExecuted += (_, r) => Dispatcher.UIThread.Post(() =>
            CommandLogEntries.Insert(0, new CommandLogEntry(DateTime.Now, r.CommandLine, r.Success, r.Success ? r.Output : r.Error)));
    }

    public DnsSettingsViewModel DnsSettings { get; }
    public AutoOptimizationViewModel AutoOptimization { get; }
    public NetworkDiagnosticsViewModel NetworkDiagnostics { get; }
    public VersionViewModel Version { get; }
    public TcpTuningViewModel? TcpTuning { get; }
    public MaintenanceViewModel? Maintenance { get; }
    public bool TcpVisible => TcpTuning is not null;
    /// <summary>
    /// Filled through the UI dispatcher, so the bound collection changes only on the UI thread,
    /// whatever thread raises CommandExecuted. A failed command is logged with its error text
    /// instead of its output.
    /// </summary>
    public ObservableCollection<CommandLogEntry> CommandLogEntries { get; } = [];
}
