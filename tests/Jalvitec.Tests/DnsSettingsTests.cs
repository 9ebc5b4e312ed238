/*
 * Tests DnsSettingsViewModel against freshly restarted state: the adapter list and its first
 * enabled selection, custom and preset servers with DoH and DoT, input validation, cache flush and
 * per-server ping, and ghost adapter cleanup with renaming. The last test calls the macOS services
 * directly with an elevated executor instead of going through the view model.
 */
using Avalonia.Headless.XUnit;
using Jalvitec.Core.Interfaces;
using Jalvitec.Core.Services.MacOS;
using Jalvitec.UI.ViewModels;

namespace Jalvitec.Tests;

public class DnsSettingsTests : AppTest
{
    private static Task<DnsSettingsViewModel> FreshAsync() => FreshAsync<DnsSettingsViewModel>(vm => vm.RefreshAdaptersCommand);

    [AvaloniaFact]
    public async Task ListsAdaptersSelectingTheFirstEnabledOneWithItsDetails()
    {
        var vm = await FreshAsync();
        // Wi-Fi is listed but disabled, so the first enabled adapter, イーサネット 2, is selected along
        // with its single IPv4 server.
        Assert.Equal(["イーサネット 2", "Wi-Fi"], vm.Adapters.Select(a => a.Name));
        Assert.False(vm.Adapters[1].IsEnabled);
        Assert.Equal("イーサネット 2", vm.SelectedAdapter!.Name);
        Assert.Equal(["127.0.0.53"], vm.SelectedAdapter.Ipv4DnsServers);
        await Until(() => vm.AdapterDetails is not null);
        Assert.Equal("1 Gbps", vm.AdapterDetails!.LinkSpeed);
    }

    [AvaloniaFact]
    public async Task AppliesCustomServersAndResetsToDhcp()
    {
        var vm = await FreshAsync();
        // The only preset without a DoH template is the custom one, which also turns off DoH
        // support.
        vm.SelectedPreset = vm.Presets.Single(p => p.DohTemplate is null);
        Assert.True(vm.IsCustomPreset);
        Assert.False(vm.SupportsDoh);
        (vm.PrimaryIpv4, vm.SecondaryIpv4, vm.PrimaryIpv6, vm.SecondaryIpv6) = ("127.0.0.1", "127.0.0.2", "::1", "");
        await vm.ApplyCommand.ExecuteAsync(null);
        Assert.Equal(["127.0.0.1", "127.0.0.2"], vm.SelectedAdapter!.Ipv4DnsServers);
        // The blank secondary IPv6 box is dropped, so only ::1 is set.
        Assert.Equal(["::1"], vm.SelectedAdapter.Ipv6DnsServers);

        await vm.ResetToDhcpCommand.ExecuteAsync(null);
        // Resetting to DHCP brings back the initial server.
        Assert.Equal(["127.0.0.53"], vm.SelectedAdapter!.Ipv4DnsServers);
    }

    [AvaloniaFact]
    public async Task RefusesCustomInputThatIsNotAnAddressOfItsFamilyWithoutRunningAnything()
    {
        var vm = await FreshAsync();
        vm.SelectedPreset = vm.Presets.Single(p => p.DohTemplate is null);
        // Three refused inputs, each paired with the box its message must name: octet 300 is not
        // IPv4, IPv4 text is typed into the IPv6 primary box, and all boxes are empty.
        foreach (var (v4, v6, box) in new[] { ("127.0.0.300", "", "IPv4 プライマリ"), ("127.0.0.1", "127.0.0.2", "IPv6 プライマリ"), ("", "", "入力") })
        {
            (vm.PrimaryIpv4, vm.SecondaryIpv4, vm.PrimaryIpv6, vm.SecondaryIpv6) = (v4, "", v6, "");
            var logged = Logged("Set-DnsClientServerAddress");
            await vm.ApplyCommand.ExecuteAsync(null);
            Assert.Contains(box, vm.StatusMessage);
            // An unchanged count of successful Set-DnsClientServerAddress commands shows
            // validation stopped before running anything.
            Assert.Equal(logged, Logged("Set-DnsClientServerAddress"));
        }
        vm.SelectedAdapter = null;
        await vm.ApplyCommand.ExecuteAsync(null);
        Assert.Contains("選択", vm.StatusMessage);
    }

    [AvaloniaFact]
    public async Task AppliesAPresetWithDohAndDotAndReadsDohBack()
    {
        var vm = await FreshAsync();
        var preset = vm.Presets[0];
        // DoH is first turned on for the last preset, so switching to preset 0 must reset it to
        // off.
        vm.SelectedPreset = vm.Presets[^1];
        vm.EnableDoh = true;
        vm.SelectedPreset = preset;
        await Until(() => !vm.EnableDoh);
        Assert.True(vm.SupportsBothEncryption);
        (vm.EnableDoh, vm.EnableDot) = (true, true);
        await vm.ApplyCommand.ExecuteAsync(null);
        Assert.Equal(preset.Ipv4Servers, vm.SelectedAdapter!.Ipv4DnsServers);
        // Four successful commands carry the preset's DoT host.
        Assert.Equal(4, Logged($"dothost={preset.DotHost}"));
        // Applying the same settings a second time must not report a failure.
        await vm.ApplyCommand.ExecuteAsync(null);
        Assert.DoesNotContain("失敗", vm.StatusMessage);

        vm.SelectedPreset = vm.Presets[1];
        await Until(() => !vm.EnableDoh);
        // Coming back to the preset reads DoH as on from the applied state, while DoT stays off.
        vm.SelectedPreset = preset;
        await Until(() => vm.EnableDoh);
        Assert.False(vm.EnableDot);
    }

    [AvaloniaFact]
    public async Task FlushesTheCacheAndPingsEachServer()
    {
        var vm = await FreshAsync();
        var flushes = Logged("ipconfig /flushdns");
        await vm.FlushDnsCacheCommand.ExecuteAsync(null);
        Assert.Contains("完了", vm.StatusMessage);
        // The flush runs exactly one more logged command.
        Assert.Equal(flushes + 1, Logged("ipconfig /flushdns"));

        await vm.TestConnectivityCommand.ExecuteAsync(null);
        Assert.Matches(@"^127\.0\.0\.53: \d+ ms$", vm.TestResult);
        vm.SelectedAdapter = vm.Adapters[1];
        await vm.TestConnectivityCommand.ExecuteAsync(null);
        Assert.Contains("設定されていません", vm.TestResult);
    }

    [AvaloniaFact]
    public async Task CleanupRemovesDisconnectedDevicesAndRenamesUnlessTheNameIsTaken()
    {
        var vm = await FreshAsync();
        // Cleanup removes the disconnected device and renames イーサネット 2 to the freed name イーサネット,
        // keeping the selection on it.
        await vm.CleanupGhostAdaptersCommand.ExecuteAsync(null);
        Assert.Contains("削除", vm.CleanupStatusMessage);
        Assert.Equal(["イーサネット", "Wi-Fi"], vm.Adapters.Select(a => a.Name));
        Assert.Equal("イーサネット", vm.SelectedAdapter!.Name);

        vm = await FreshAsync();
        vm.SelectedAdapter = null;
        await vm.CleanupGhostAdaptersCommand.ExecuteAsync(null);
        Assert.Contains("削除", vm.CleanupStatusMessage);
        // Renaming Wi-Fi to イーサネット takes that name first, so the next cleanup reports it as in use
        // and leaves イーサネット 2 alone.
        Assert.True((await Get<INetworkAdapterNameService>().RenameAsync("Wi-Fi", "イーサネット")).Success);
        await vm.RefreshAdaptersCommand.ExecuteAsync(null);
        vm.SelectedAdapter = vm.Adapters.Single(a => a.Name == "イーサネット 2");
        await vm.CleanupGhostAdaptersCommand.ExecuteAsync(null);
        Assert.Contains("使用中", vm.CleanupStatusMessage);
        Assert.Contains(vm.Adapters, a => a.Name == "イーサネット 2");
    }

    [AvaloniaFact]
    public async Task MacSetAppliesAndResetsThroughOsascript()
    {
        Restart();
        var executor = new MacElevatedCommandExecutor();
        var (adapters, dns) = (new MacNetworkAdapterService(executor), new MacDnsConfigurationService(executor));
        Assert.True((await dns.SetDnsServersAsync("Wi-Fi", ["127.0.0.1", "::1"])).Success);
        var wifi = (await adapters.GetAdaptersAsync()).Single(a => a.Name == "Wi-Fi");
        Assert.Equal(["127.0.0.1"], wifi.Ipv4DnsServers);
        Assert.Equal(["::1"], wifi.Ipv6DnsServers);
        Assert.True((await dns.ResetToDhcpAsync("Wi-Fi")).Success);
        Assert.Empty((await adapters.GetAdaptersAsync()).Single(a => a.Name == "Wi-Fi").Ipv4DnsServers);
        Assert.True((await new MacDnsCacheService(executor).FlushAsync()).Success);
    }
}
