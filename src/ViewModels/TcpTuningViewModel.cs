/*
 * Backs the TCP tuning screen. It reads the TCP global state through ITcpTuningService into
 * display strings, runs each change through the base class's GatedAsync and then reads the state
 * again, and keeps a separate list of IPv4 interfaces for resetting MTU to 1500. Two busy flags
 * stay apart: IsBusy covers status reads and Ipv4MtuBusy covers the interface list, so either
 * panel can load while the other works. The constructor starts both loads without awaiting them,
 * and each load catches its own errors into a status string.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalvitec.Core.Interfaces;
using Jalvitec.Core.Models;

namespace Jalvitec.UI.ViewModels;

/// <summary>
/// One interface in the MTU list. Being a record, it compares by value, so a reloaded row with a
/// new Mtu is a different object and the selection has to be matched again by alias.
/// </summary>
public sealed record Ipv4AdapterMetricListRow(string InterfaceAlias, int Metric, long Mtu)
{
    /// <summary>
    /// For example, alias "イーサネット 2" with metric 10 and MTU 1400 reads "イーサネット 2 (メトリック 10, MTU
    /// 1400)".
    /// </summary>
    public string DisplayName => $"{InterfaceAlias} (メトリック {Metric}, MTU {Mtu})";
}

public partial class TcpTuningViewModel : GateViewModel
{
    private readonly ITcpTuningService _tcp;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _bbr2StatusText = "-";
    [ObservableProperty] private string _rscStatusText = "-";
    [ObservableProperty] private string _ecnStatusText = "-";
    [ObservableProperty] private string _timestampsStatusText = "-";
    [ObservableProperty] private string _rssStatusText = "-";
    [ObservableProperty] private string _rspStatusText = "-";
    /// <summary>
    /// Null whenever the reported level is not a name of AutoTuningLevel;
    /// SetTcpReceiveWindowAutoTuning then does nothing.
    /// </summary>
    [ObservableProperty] private AutoTuningLevel? _selectedReceiveWindowAutoTuningLevel;
    [ObservableProperty] private Ipv4AdapterMetricListRow? _selectedAdapterForMtu;
    [ObservableProperty] private bool _ipv4MtuBusy;
    [ObservableProperty] private string _ipv4MtuStatusText = "";
    [ObservableProperty] private string _rawOutputText = "";
    [ObservableProperty] private string _statusText = "";

    public TcpTuningViewModel(ITcpTuningService tcp, INetworkMutationGate gate) : base(gate)
    {
        _tcp = tcp;
        // Both loads are started and discarded here, so callers that need settled values await
        // RefreshStatusCommand themselves.
        _ = RefreshStatus();
        _ = RefreshAdaptersForMtu();
    }

    // Windows publishes no query for the Fast Open state.
    public string FastOpenStatusText => "取得非対応";
    /// <summary>
    /// Every AutoTuningLevel value is offered, taken straight from the enum.
    /// </summary>
    public IReadOnlyList<AutoTuningLevel> ReceiveWindowAutoTuningLevelOptions { get; } = Enum.GetValues<AutoTuningLevel>();
    public ObservableCollection<Ipv4AdapterMetricListRow> AdaptersForMtu { get; } = [];

    /// <summary>
    /// Maps a flag to the labels the status panel shows: true to 有効, false to 無効.
    /// </summary>
    private static string State(bool enabled) => enabled ? "有効" : "無効";

    [RelayCommand]
    private async Task RefreshStatus()
    {
        IsBusy = true;
        try
        {
            var status = await _tcp.GetStatusAsync();
            Bbr2StatusText = status.CongestionProvider;
            RscStatusText = State(status.Rsc);
            EcnStatusText = State(status.Ecn);
            TimestampsStatusText = State(status.Timestamps);
            RssStatusText = State(status.Rss);
            RspStatusText = status.AutoTuningLevel;
            // Parsing ignores case, so a reported "normal" selects AutoTuningLevel.Normal; unknown
            // text leaves the picker empty instead of throwing.
            SelectedReceiveWindowAutoTuningLevel = Enum.TryParse<AutoTuningLevel>(status.AutoTuningLevel, true, out var level) ? level : null;
        }
        catch (Exception ex)
        {
            // On failure the labels keep their previous values and only StatusText changes.
            StatusText = $"状態を取得できませんでした: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Every edit command takes this path. The change runs inside GatedAsync and Outcome turns its
    /// CommandResult into StatusText. Only then is the status read again, so the labels show what
    /// the system reports after the change, not what was requested.
    /// </summary>
    private async Task EditAsync(string label, Func<Task<CommandResult>> change)
    {
        await GatedAsync(async () => StatusText = Outcome(label, await change()));
        await RefreshStatus();
    }

    [RelayCommand]
    private Task EnableBbr2() => EditAsync("BBR2 の有効化", () => _tcp.SetBbr2Async(true));

    [RelayCommand]
    private Task DisableBbr2() => EditAsync("輻輳制御を既定値に戻す", () => _tcp.SetBbr2Async(false));

    [RelayCommand]
    private Task RestoreTcpStack() => EditAsync("TCP スタック全体を既定値に戻す", _tcp.RestoreTcpStackAsync);

    [RelayCommand]
    private Task RestoreTcpGlobalSettings() => EditAsync("TCP グローバル詳細設定を既定値に戻す", _tcp.RestoreTcpGlobalSettingsAsync);

    [RelayCommand]
    private Task RestoreTcpAck() => EditAsync("ACK / Nagle 設定を既定値に戻す (再起動後に反映)", _tcp.RestoreTcpAckAsync);

    [RelayCommand]
    private Task SetTcpReceiveWindowAutoTuning() => SelectedReceiveWindowAutoTuningLevel is { } level
        ? EditAsync($"受信ウィンドウ自動調整を {level} に設定", () => _tcp.SetAutoTuningLevelAsync(level))
        : Task.CompletedTask;

    // parameter is "Feature:True" or "Feature:False", as the view passes it.
    [RelayCommand]
    private Task SetTcpGlobalFeature(string parameter)
    {
        // The parameter must contain a colon and a second part that bool.Parse accepts (True or
        // False, any case); otherwise this throws before anything runs. "Rsc:True" gives feature
        // "Rsc" and enable true, and the service receives "rsc".
        var parts = parameter.Split(':');
        var (feature, enable) = (parts[0], bool.Parse(parts[1]));
        return EditAsync($"{feature} を{(enable ? "有効化" : "無効化")}", () => _tcp.SetGlobalFeatureAsync(feature.ToLowerInvariant(), enable));
    }

    [RelayCommand]
    private async Task RefreshAdaptersForMtu()
    {
        Ipv4MtuBusy = true;
        try
        {
            // Rows are rebuilt as new records, so the selection is remembered by alias and looked
            // up again; if that interface is gone, the selection becomes null.
            var keep = SelectedAdapterForMtu?.InterfaceAlias;
            var interfaces = await _tcp.GetIpv4InterfacesAsync();
            AdaptersForMtu.Clear();
            foreach (var (alias, metric, mtu) in interfaces) AdaptersForMtu.Add(new(alias, metric, mtu));
            SelectedAdapterForMtu = AdaptersForMtu.FirstOrDefault(r => r.InterfaceAlias == keep);
        }
        catch (Exception ex)
        {
            Ipv4MtuStatusText = $"一覧を取得できませんでした: {ex.Message}";
        }
        finally
        {
            Ipv4MtuBusy = false;
        }
    }

    [RelayCommand]
    private async Task ApplyMtu1500ForAdapter()
    {
        if (SelectedAdapterForMtu is not { } row)
        {
            Ipv4MtuStatusText = "インターフェースを選択してください。";
            return;
        }
        Ipv4MtuBusy = true;
        // Ipv4MtuBusy is cleared by the refresh below, in its finally block, not here.
        await GatedAsync(async () => Ipv4MtuStatusText = Outcome($"{row.InterfaceAlias} の MTU を 1500 に戻す", await _tcp.SetMtu1500Async(row.InterfaceAlias)));
        await RefreshAdaptersForMtu();
    }

    [RelayCommand]
    private async Task Refresh()
    {
        IsBusy = true;
        var result = await _tcp.ShowGlobalAsync();
        // The same box shows the raw output on success and the error text otherwise.
        RawOutputText = result.Success ? result.Output : result.Error;
        IsBusy = false;
    }
}
