/*
 * Opens MainWindow on a restarted main view model and checks for six visible tabs, then checks
 * that the command executor logs one success and one failure with its detail.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Jalvitec.Core.Interfaces;
using Jalvitec.UI.Views;

namespace Jalvitec.Tests;

public class FrameTests : AppTest
{
    [AvaloniaFact]
    public async Task MainWindowShowsSixTabsAndLogsEachCommandWithItsResult()
    {
        var main = Restart();
        var window = new MainWindow { DataContext = main };
        window.Show();
        Assert.Equal(6, window.GetLogicalDescendants().OfType<TabItem>().Count(t => t.IsVisible));

        var executor = Get<ICommandExecutor>();
        await executor.RunAsync("ipconfig", "/flushdns");
        // An unknown netsh subcommand must appear in the log as failed, with a non-empty detail.
        await executor.RunAsync("netsh", "no-such-command");
        Assert.True(Log().First(e => e.CommandLine == "ipconfig /flushdns").Success);
        var failed = Log().First(e => e.CommandLine == "netsh no-such-command");
        Assert.False(failed.Success);
        Assert.NotEmpty(failed.Detail);
    }
}
