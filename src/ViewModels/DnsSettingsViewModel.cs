/*
 * Holds the DNS tab's state: the adapter list and selection, the chosen provider preset with four
 * custom address boxes, and the DoH and DoT check boxes. Apply sets the adapter's servers and,
 * only on success, the encryption settings for each server. Reset to DHCP, cache flush and
 * ghost-device cleanup are further gated changes, and each command that changes adapters ends by
 * refreshing the list. Selecting an adapter loads its details and selecting a preset rereads the
 * DoH state, both without awaiting, and each load discards an answer that arrives after the
 * selection moved on. FlushCoreAsync and CleanupCoreAsync skip the gate so
 * AutoOptimizationViewModel can run them inside its own.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalvitec.Core.Interfaces;
using Jalvitec.Core.Models;

namespace Jalvitec.UI.ViewModels;

public partial class DnsSettingsViewModel : GateViewModel
{
    /// <summary>
    /// The custom entry has no servers, DoH template or DoT host. Apply takes its addresses from
    /// the four boxes instead.
    /// </summary>
    private static readonly DnsProviderPreset CustomPreset = new("カスタム", "任意の DNS サーバーを指定します", [], [], null, null);

    private readonly INetworkAdapterService _adapters;
    private readonly IDnsConfigurationService _dns;
    private readonly IDnsCacheService _cache;
    private readonly INetworkDiagnosticsService _diagnostics;
    private readonly IDohConfigurationService? _doh;
    private readonly IDotConfigurationService? _dot;
    private readonly IGhostAdapterService? _ghost;
    private readonly INetworkAdapterNameService? _names;
    /// <summary>
    /// Counts the DoH reads started. A read applies its result only if no newer read has begun
    /// since.
    /// </summary>
    private int _dohReads;

    [ObservableProperty] private NetworkAdapterInfo? _selectedAdapter;
    [ObservableProperty] private NetworkAdapterDetails? _adapterDetails;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomPreset), nameof(DohTemplate), nameof(SupportsDoh), nameof(SupportsDot), nameof(SupportsBothEncryption))]
    private DnsProviderPreset _selectedPreset;
    [ObservableProperty] private string _primaryIpv4 = "";
    [ObservableProperty] private string _secondaryIpv4 = "";
    [ObservableProperty] private string _primaryIpv6 = "";
    [ObservableProperty] private string _secondaryIpv6 = "";
    [ObservableProperty] private bool _enableDoh;
    [ObservableProperty] private bool _enableDot;
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private string _testResult = "";
    [ObservableProperty] private string _cleanupStatusMessage = "";
    [ObservableProperty] private bool _isTesting;
    [ObservableProperty] private bool _isCleaningUp;

    public DnsSettingsViewModel(INetworkAdapterService adapters, IDnsConfigurationService dns, IDnsCacheService cache,
        INetworkDiagnosticsService diagnostics, INetworkMutationGate gate, IDohConfigurationService? doh = null,
        IDotConfigurationService? dot = null, IGhostAdapterService? ghost = null, INetworkAdapterNameService? names = null) : base(gate)
    {
        (_adapters, _dns, _cache, _diagnostics, _doh, _dot, _ghost, _names) = (adapters, dns, cache, diagnostics, doh, dot, ghost, names);
        // Assigned through the field, so the change handler does not fire here; the constructor
        // starts the first DoH read itself two lines below.
        _selectedPreset = Presets[0];
        // Neither load is awaited. Both methods catch their own exceptions, so a failure shows up
        // as a status message or an unchecked box rather than an unobserved fault.
        _ = RefreshAdapters();
        _ = ReadDohStateAsync();
    }

    public ObservableCollection<NetworkAdapterInfo> Adapters { get; } = [];

    /// <summary>
    /// Each preset lists IPv4 servers, then IPv6 servers, a DoH template and a DoT host. The custom
    /// entry comes last and has none of these.
    /// </summary>
    public IReadOnlyList<DnsProviderPreset> Presets { get; } =
    [
        new("Cloudflare", "1.1.1.1 / 高速・プライバシー重視", ["1.1.1.1", "1.0.0.1"], ["2606:4700:4700::1111", "2606:4700:4700::1001"],
            "https://cloudflare-dns.com/dns-query", "one.one.one.one"),
        new("Google Public DNS", "8.8.8.8 / 安定性重視", ["8.8.8.8", "8.8.4.4"], ["2001:4860:4860::8888", "2001:4860:4860::8844"],
            "https://dns.google/dns-query", "dns.google"),
        new("Quad9", "9.9.9.9 / 悪意あるドメインをブロック", ["9.9.9.9", "149.112.112.112"], ["2620:fe::fe", "2620:fe::9"],
            "https://dns.quad9.net/dns-query", "dns.quad9.net"),
        CustomPreset,
    ];

    public bool IsBusy => EditBusy;
    /// <summary>
    /// True only for the custom entry. Apply then validates and uses the four address boxes instead
    /// of the preset's lists.
    /// </summary>
    public bool IsCustomPreset => SelectedPreset == CustomPreset;
    public string? DohTemplate => SelectedPreset.DohTemplate;
    /// <summary>
    /// DoH needs both the optional service and a template, so the custom preset never offers it.
    /// </summary>
    public bool SupportsDoh => _doh is not null && DohTemplate is not null;
    public bool SupportsDot => _dot is not null && SelectedPreset.DotHost is not null;
    public bool SupportsBothEncryption => SupportsDoh && SupportsDot;
    public bool IsAdapterCleanupVisible => _ghost is not null;

    // The ghost-device service exists only in the Windows set, which also restores TCP settings.
    public string QuickOptimizationDescription => _ghost is null
        ? "DNS キャッシュをクリアします。"
        : "TCP 設定 (スタック全体・グローバル詳細・ACK / Nagle) を既定値へ戻し、選択中アダプターの MTU を 1500 に戻し、切断済み登録の削除と接続名の連番の解消、DNS キャッシュのクリアを行います。完了後は PC を再起動してください。";

    /// <summary>
    /// Not awaited: quick switching can leave several loads running, and LoadDetailsAsync keeps
    /// only the one that matches the current selection.
    /// </summary>
    partial void OnSelectedAdapterChanged(NetworkAdapterInfo? value) => _ = LoadDetailsAsync(value);

    partial void OnSelectedPresetChanged(DnsProviderPreset value) => _ = ReadDohStateAsync();

    private async Task LoadDetailsAsync(NetworkAdapterInfo? adapter)
    {
        // Details are cleared first, so the view never shows the previous adapter's data while the
        // new details load.
        AdapterDetails = null;
        if (adapter is null) return;
        try
        {
            var details = await _adapters.GetDetailsAsync(adapter.Name);
            // Drops the answer if the selection changed during the await. For example, if A's
            // details arrive after B was picked, they are ignored.
            if (SelectedAdapter == adapter) AdapterDetails = details;
        }
        catch (Exception)
        {
            // The view shows 取得できません for missing details.
        }
    }

    // DoH is read back from the OS; DoT cannot be, so it starts unchecked. Only the latest read
    // sets the box, so a slow one for an earlier selection is dropped.
    private async Task ReadDohStateAsync()
    {
        // Snapshots the preset and takes a ticket number. Example: two quick preset switches start
        // reads 1 and 2; if read 1 finishes last, its result is ignored because _dohReads is
        // already 2.
        var (preset, read) = (SelectedPreset, ++_dohReads);
        EnableDot = false;
        bool enabled;
        try
        {
            // The query covers all of the preset's IPv4 and IPv6 servers together with its
            // template. Without DoH support the service is never called and the box ends up
            // unchecked.
            enabled = SupportsDoh && await _doh!.IsEnabledAsync([.. preset.Ipv4Servers, .. preset.Ipv6Servers], preset.DohTemplate!);
        }
        catch (Exception)
        {
            enabled = false;
        }
        // Only the newest read may set the box, so an older, slower read cannot overwrite a newer
        // one.
        if (read == _dohReads) EnableDoh = enabled;
    }

    [RelayCommand]
    private async Task RefreshAdapters()
    {
        try
        {
            // The selection is remembered by name, so the same adapter can be picked again from
            // the freshly read list.
            var keep = SelectedAdapter?.Name;
            var adapters = await _adapters.GetAdaptersAsync();
            Adapters.Clear();
            foreach (var adapter in adapters) Adapters.Add(adapter);
            // Falls back to the first enabled adapter, and to null when none is enabled, which
            // also clears the details.
            SelectedAdapter = adapters.FirstOrDefault(a => a.Name == keep) ?? adapters.FirstOrDefault(a => a.IsEnabled);
        }
        catch (Exception ex)
        {
            StatusMessage = $"アダプタ一覧を取得できませんでした: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task Apply()
    {
        if (SelectedAdapter is not { } adapter)
        {
            StatusMessage = "アダプタを選択してください。";
            return;
        }
        var preset = SelectedPreset;
        // Starts from the preset's servers, IPv4 first. For the custom preset this list is empty
        // and CustomServerError fills it from the boxes.
        List<string> servers = [.. preset.Ipv4Servers, .. preset.Ipv6Servers];
        // Validation runs before the gate is entered, so bad input is rejected without waiting for
        // other changes.
        if (IsCustomPreset && CustomServerError(servers) is { } error)
        {
            StatusMessage = error;
            return;
        }
        await GatedAsync(async () =>
        {
            var result = await _dns.SetDnsServersAsync(adapter.Name, servers);
            var message = Outcome($"{adapter.Name} に {preset.Name} ({string.Join(", ", servers)}) を設定", result);
            // Encryption is changed only after the servers were set successfully, using the same
            // server list. Failures are counted into the message rather than stopping the
            // remaining servers.
            if (result.Success && SupportsDoh)
                message += await SetEncryptionAsync("DoH", EnableDoh, servers, s => _doh!.SetAsync(s, preset.DohTemplate!, EnableDoh));
            if (result.Success && SupportsDot)
                message += await SetEncryptionAsync("DoT", EnableDot, servers, s => _dot!.SetAsync(s, preset.DotHost!, EnableDot));
            StatusMessage = message;
        });
        // Refreshed after the gate is released, so the adapter objects carry the new DNS servers
        // that TestConnectivity reads.
        await RefreshAdapters();
    }

    // Fills servers from the four boxes; gives the message for a box that is not an address of its family.
    private string? CustomServerError(List<string> servers)
    {
        foreach (var (label, text, family) in new[]
        {
            ("IPv4 プライマリ", PrimaryIpv4, AddressFamily.InterNetwork), ("IPv4 セカンダリ", SecondaryIpv4, AddressFamily.InterNetwork),
            ("IPv6 プライマリ", PrimaryIpv6, AddressFamily.InterNetworkV6), ("IPv6 セカンダリ", SecondaryIpv6, AddressFamily.InterNetworkV6),
        })
        {
            if (string.IsNullOrWhiteSpace(text)) continue;
            if (!IPAddress.TryParse(text.Trim(), out var address) || address.AddressFamily != family)
                return $"{label} のアドレス「{text}」が正しくありません。";
            // Stores IPAddress's normalized form rather than the typed text. For example, "
            // 2606:4700:4700:0:0:0:0:1111 " is stored as 2606:4700:4700::1111.
            servers.Add(address.ToString());
        }
        // Leaving all four boxes blank is also an error, so Apply never sends an empty server list
        // for the custom preset.
        return servers.Count == 0 ? "DNS サーバーのアドレスを入力してください。" : null;
    }

    private static async Task<string> SetEncryptionAsync(string name, bool enable, IEnumerable<string> servers, Func<string, Task<CommandResult>> set)
    {
        // Every server is tried even after a failure. The message names the requested state, with
        // the number of servers that failed appended when there are any.
        var failed = 0;
        foreach (var server in servers)
            if (!(await set(server)).Success) failed++;
        return $" {name} を{(enable ? "有効" : "無効")}にしました{(failed > 0 ? $" ({failed} 件失敗)" : "")}。";
    }

    [RelayCommand]
    private async Task ResetToDhcp()
    {
        if (SelectedAdapter is not { } adapter)
        {
            StatusMessage = "アダプタを選択してください。";
            return;
        }
        await GatedAsync(async () => StatusMessage = Outcome($"{adapter.Name} の DNS を自動取得に戻す", await _dns.ResetToDhcpAsync(adapter.Name)));
        await RefreshAdapters();
    }

    [RelayCommand]
    private Task FlushDnsCache() => GatedAsync(async () => StatusMessage = await FlushCoreAsync());

    /// <summary>
    /// Un-gated core of FlushDnsCache, which wraps it in the gate. AutoOptimizationViewModel calls
    /// this core directly from inside its own gate.
    /// </summary>
    internal async Task<string> FlushCoreAsync() => Outcome("DNS キャッシュのクリア", await _cache.FlushAsync());

    [RelayCommand]
    private async Task TestConnectivity()
    {
        if (SelectedAdapter is not { } adapter)
        {
            TestResult = "アダプタを選択してください。";
            return;
        }
        // Pings the servers the adapter reported at the last refresh, not the selected preset's
        // servers.
        var servers = adapter.Ipv4DnsServers.Concat(adapter.Ipv6DnsServers).ToList();
        if (servers.Count == 0)
        {
            TestResult = "DNS サーバーが設定されていません。";
            return;
        }
        // Not gated, since this only reads; IsTesting alone marks the run.
        IsTesting = true;
        try
        {
            var lines = new List<string>();
            foreach (var server in servers)
            {
                long? time;
                try
                {
                    // Sends one echo per server and takes its single time. A null time or any
                    // exception is shown as no reply, and the loop moves on to the next server.
                    time = (await _diagnostics.PingAsync(server, 1))[0];
                }
                catch (Exception)
                {
                    time = null;
                }
                lines.Add(time is { } ms ? $"{server}: {ms} ms" : $"{server}: 応答なし");
            }
            TestResult = string.Join("\n", lines);
        }
        finally
        {
            IsTesting = false;
        }
    }

    [RelayCommand]
    private async Task CleanupGhostAdapters()
    {
        // IsCleaningUp covers the wait for the gate, the cleanup and the refresh that follows.
        IsCleaningUp = true;
        try
        {
            await GatedAsync(async () => CleanupStatusMessage = await CleanupCoreAsync());
            await RefreshAdapters();
        }
        finally
        {
            IsCleaningUp = false;
        }
    }

    // Removes every disconnected device, then drops the selected adapter's trailing number unless a
    // present adapter already has that name. Runs inside the caller's gate.
    internal async Task<string> CleanupCoreAsync()
    {
        // Returns an empty string when either service is missing, which RunQuickOptimization
        // filters out of its status line.
        if (_ghost is null || _names is null) return "";
        try
        {
            var removed = await _ghost.RemoveDisconnectedAsync();
            var message = removed.Count == 0
                ? "切断済みの登録はありませんでした。"
                : $"切断済みの登録を削除しました: {string.Join(", ", removed.Select(r => r.Result.Success ? r.Name : $"{r.Name} (失敗: {r.Result.Error})"))}。";
            if (SelectedAdapter is not { } adapter) return message;
            // Strips a trailing run of whitespace and digits. Example: "Ethernet 3" gives
            // "Ethernet", while "Ethernet" is unchanged and the method stops at the next check.
            var baseName = Regex.Replace(adapter.Name, @"\s+\d+$", "");
            if (baseName == adapter.Name) return message;
            // Queries the adapters again instead of using Adapters, so the name check sees the
            // state after the removals above.
            if ((await _adapters.GetAdaptersAsync()).Any(a => a.Name == baseName))
                return message + $" 「{baseName}」は別のアダプタが使用中のため、名前は変更しません。";
            var renamed = await _names.RenameAsync(adapter.Name, baseName);
            // The selection is replaced by a copy with the new name, which also starts a details
            // reload under that name.
            if (renamed.Success) SelectedAdapter = adapter with { Name = baseName };
            return message + " " + Outcome($"「{adapter.Name}」を「{baseName}」に変更", renamed);
        }
        catch (Exception ex)
        {
            // Any exception, from the removal, the adapter query or the rename, becomes the
            // returned message, so callers never see it thrown.
            return $"整理できませんでした: {ex.Message}";
        }
    }
}
