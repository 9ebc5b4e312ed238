/*
 * Checks the Winsock reset message and the three outcomes of the update check, steering the test
 * server's answer through TestApp.Latest and the settings URL.
 */
using Avalonia.Headless.XUnit;
using Jalvitec.Core.Interfaces;
using Jalvitec.UI.ViewModels;

namespace Jalvitec.Tests;

public class MaintenanceVersionTests : AppTest
{
    [AvaloniaFact]
    public async Task WinsockResetReportsItsResultAndAdvisesARestart()
    {
        Restart();
        var vm = Get<MaintenanceViewModel>();
        await vm.ResetWinsockCommand.ExecuteAsync(null);
        Assert.Contains("再起動", vm.StatusText);
        Assert.True(Log().First(e => e.CommandLine == "netsh winsock reset").Success);
    }

    [AvaloniaFact]
    public async Task UpdateCheckReportsNewerCurrentAndUnreachableFeeds()
    {
        var vm = Get<VersionViewModel>();
        // Tag v99.0.0 is higher than the running version, so a newer version is reported.
        TestApp.Latest = """{"tag_name": "v99.0.0", "html_url": "http://127.0.0.1/releases/v99.0.0"}""";
        await vm.CheckForUpdatesCommand.ExecuteAsync(null);
        Assert.Contains("v99.0.0", vm.UpdateStatus);
        Assert.Contains("新しいバージョン", vm.UpdateStatus);

        // With $$, double braces mark the interpolation, so the tag is "v" plus the current
        // three-part version and the check reports up to date.
        TestApp.Latest = $$"""{"tag_name": "v{{vm.CurrentVersion}}", "html_url": "http://127.0.0.1/"}""";
        await vm.CheckForUpdatesCommand.ExecuteAsync(null);
        Assert.Contains("最新", vm.UpdateStatus);

        var settings = Get<ISettingsService>().Current;
        var url = settings.UpdateCheckUrl;
        // Port 1 on loopback is not the test server, so the check cannot complete.
        settings.UpdateCheckUrl = "http://127.0.0.1:1/latest.json";
        await vm.CheckForUpdatesCommand.ExecuteAsync(null);
        settings.UpdateCheckUrl = url;
        Assert.Contains("確認できませんでした", vm.UpdateStatus);
    }
}
