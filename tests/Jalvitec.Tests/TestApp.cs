/*
 * Hosts the app for every test class. TestApp builds the headless Avalonia app after pointing
 * PATH, the platform, the state file and the config directory at test folders and starting a local
 * HTTP server. AppTest gives tests shared helpers to resolve services, reset state, read the
 * command log and poll for a condition. Tests run one at a time and share one service provider,
 * one state file and one server.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Jalvitec.UI;
using Jalvitec.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;

[assembly: AvaloniaTestApplication(typeof(Jalvitec.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalvitec.Tests;

// Starts the real App headless with the Windows set against the stand-ins in stubs/bin, its
// settings pointing at a loopback server for the speed test and the update feed.
public static class TestApp
{
    /// <summary>
    /// A new temporary folder for each test run, holding the state file and the config directory.
    /// </summary>
    public static readonly string Root = Directory.CreateTempSubdirectory("jalvitec-tests").FullName;
    public static string StatePath => Path.Combine(Root, "state.json");
    /// <summary>
    /// JSON body returned for any request without a bytes query; tests set it before each update
    /// check.
    /// </summary>
    public static string Latest { get; set; } = "{}";
    public static int Port { get; private set; }

    public static AppBuilder BuildAvaloniaApp()
    {
        // Walks up from the build output until it reaches a folder that contains stubs.
        var repo = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(repo, "stubs"))) repo = Path.GetDirectoryName(repo)!;
        // Prepended with a ':' separator, so commands resolve from stubs/bin before the rest of
        // PATH.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("JALVITEC_PLATFORM", "Windows");
        Environment.SetEnvironmentVariable("JALVITEC_STUB_STATE", StatePath);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        StartServer();
        Directory.CreateDirectory(Path.Combine(Root, "Jalvitec"));
        // The speed test downloads 20000 bytes from the local server, and pings and update checks
        // also stay on loopback.
        File.WriteAllText(Path.Combine(Root, "Jalvitec", "settings.json"), $$"""
            {"SpeedTestUrl": "http://127.0.0.1:{{Port}}/download?bytes=20000", "PingTarget": "127.0.0.1",
             "UpdateCheckUrl": "http://127.0.0.1:{{Port}}/latest.json"}
            """);
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    // Answers ?bytes=N with N bytes and anything else with Latest.
    private static void StartServer()
    {
        // Binding port 0 lets the system pick a free port, which is released and then claimed by
        // HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                // bytes=N answers with N zero bytes, parsed with int.Parse; any other request gets
                // the current Latest.
                var body = context.Request.QueryString["bytes"] is { } n ? new byte[int.Parse(n)] : Encoding.UTF8.GetBytes(Latest);
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }
}

public abstract class AppTest
{
    /// <summary>
    /// Resolves from the app's service provider and throws if the type is not registered.
    /// </summary>
    protected static T Get<T>() where T : notnull => App.Services.GetRequiredService<T>();

    // The stand-ins recreate their initial state; the main view model is resolved so that the log is kept.
    protected static MainWindowViewModel Restart()
    {
        File.Delete(TestApp.StatePath);
        return Get<MainWindowViewModel>();
    }

    // A restarted state and the view model reloaded from it.
    protected static async Task<T> FreshAsync<T>(Func<T, IAsyncRelayCommand> reload) where T : notnull
    {
        Restart();
        var vm = Get<T>();
        // Awaits the given command so the view model holds data read from the reset state.
        await reload(vm).ExecuteAsync(null);
        return vm;
    }

    protected static List<CommandLogEntry> Log()
    {
        // Runs queued UI-thread jobs before copying, so the snapshot includes whatever those jobs
        // add.
        Dispatcher.UIThread.RunJobs();
        return [.. Get<MainWindowViewModel>().CommandLogEntries];
    }

    /// <summary>
    /// Counts only successful entries whose command line contains the given text.
    /// </summary>
    protected static int Logged(string part) => Log().Count(e => e.Success && e.CommandLine.Contains(part));

    protected static async Task Until(Func<bool> condition)
    {
        // Polls every 20 ms, up to 500 times (about 10 seconds), then asserts; on failure the
        // message lists the first ten log entries.
        for (var i = 0; i < 500 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition(), string.Join("\n", Log().Take(10).Select(e => e.Timestamp.ToString("ss.fff") + " " + e.Success + " " + e.CommandLine[Math.Min(60, e.CommandLine.Length)..] + " => " + e.Detail.Replace("\n", ""))));
    }
}
