/*
 * Starts the Avalonia desktop app. It hooks process-wide and unobserved-task exception logging,
 * starts logging, and builds a service container whose platform services depend on the OS or on
 * JALVITEC_PLATFORM. It then creates the main window with a view model resolved from that
 * container. Services is a static locator set once here, so nothing may resolve from it before
 * OnFrameworkInitializationCompleted has built it.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Microsoft.Extensions.DependencyInjection;
using Jalvitec.Core.Interfaces;
using Jalvitec.Core.Services;
using Jalvitec.Core.Services.MacOS;
using Jalvitec.Core.Services.Windows;
using Jalvitec.UI.Services;
using Jalvitec.UI.ViewModels;
using Jalvitec.UI.Views;

namespace Jalvitec.UI;

public class App : Avalonia.Application
{
    /// <summary>
    /// Assigned only in OnFrameworkInitializationCompleted; the null! initializer only silences the
    /// nullable warning, so a read before that returns null.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Default;
        // The theme variant is set before the markup loads; Default follows the system's light or
        // dark setting.
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Attached before logging and the container are set up, so failures during that setup are
        // also sent to LoggerBootstrap.Log.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            LoggerBootstrap.Log.Error("UnhandledException", e.ExceptionObject as Exception);
        };

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            LoggerBootstrap.Log.Error("UnobservedTaskException", e.Exception);
            // Marks the faulted task's exception as observed once it is logged, so the runtime
            // does not escalate it further.
            e.SetObserved();
        };

        LoggerBootstrap.Initialize();

        var services = new ServiceCollection();
        ConfigureServices(services);
        // Built once. Every registration below is a singleton, so each service is created on first
        // resolve and shared for the rest of the run.
        Services = services.BuildServiceProvider();

        // Only the classic desktop lifetime gets a window; under any other lifetime the container
        // is built but no view is created.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Resolving MainWindowViewModel constructs its whole dependency graph here, so a
            // dependency with no registration throws at this point.
            desktop.MainWindow = new MainWindow
            {
                DataContext = Services.GetRequiredService<MainWindowViewModel>(),
            };

            desktop.Exit += (_, _) => LoggerBootstrap.Shutdown();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static void ConfigureServices(ServiceCollection services)
    {
        // Registered before the platform branch because the UpdateService factory below reads its
        // Current value.
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<INetworkMutationGate, NetworkMutationGate>();

        // JALVITEC_PLATFORM picks a service set on other systems, to run against the stand-ins in stubs/.
        var platform = Environment.GetEnvironmentVariable("JALVITEC_PLATFORM");
        // On Windows this set is always chosen. Elsewhere the value "Windows" also selects it, so
        // on macOS the variable overrides the Mac set.
        if (OperatingSystem.IsWindows() || platform == "Windows")
        {
            services.AddSingleton<ICommandExecutor, ProcessCommandExecutor>();
            services.AddSingleton<INetworkAdapterService, WindowsNetworkAdapterService>();
            services.AddSingleton<IDnsConfigurationService, WindowsDnsConfigurationService>();
            services.AddSingleton<IDohConfigurationService, WindowsDohConfigurationService>();
            services.AddSingleton<IDotConfigurationService, WindowsDotConfigurationService>();
            services.AddSingleton<IDnsCacheService, WindowsDnsCacheService>();
            services.AddSingleton<ITcpTuningService, WindowsTcpTuningService>();
            services.AddSingleton<ILoadedPingMeasurementService, WindowsLoadedPingMeasurementService>();
            services.AddSingleton<IDownloadSpeedMeasurementService, WindowsDownloadSpeedMeasurementService>();
            services.AddSingleton<IAutoTuningBenchmarkService, WindowsAutoTuningBenchmarkService>();
            services.AddSingleton<IRscBenchmarkService, WindowsRscBenchmarkService>();
            services.AddSingleton<IBbr2BenchmarkService, WindowsBbr2BenchmarkService>();
            services.AddSingleton<ITcpOptionBenchmarkService, WindowsTcpOptionBenchmarkService>();
            services.AddSingleton<INetworkMaintenanceService, WindowsNetworkMaintenanceService>();
            services.AddSingleton<IGhostAdapterService, WindowsGhostAdapterService>();
            services.AddSingleton<INetworkAdapterNameService, WindowsNetworkAdapterNameService>();
            services.AddSingleton<ILegacyNetworkDiagnosticsService, WindowsLegacyNetworkDiagnosticsService>();
            services.AddSingleton<INetworkDiagnosticsService, WindowsNetworkDiagnosticsService>();
            // These two view models are registered only in the Windows set, so resolving them with
            // the macOS set would throw.
            services.AddSingleton<TcpTuningViewModel>();
            services.AddSingleton<MaintenanceViewModel>();
        }
        else if (OperatingSystem.IsMacOS() || platform == "MacOS")
        {
            // The macOS set has five services and no DoH, DoT, TCP tuning, benchmark, maintenance
            // or adapter-name services.
            services.AddSingleton<ICommandExecutor, MacElevatedCommandExecutor>();
            services.AddSingleton<INetworkAdapterService, MacNetworkAdapterService>();
            services.AddSingleton<IDnsConfigurationService, MacDnsConfigurationService>();
            services.AddSingleton<IDnsCacheService, MacDnsCacheService>();
            services.AddSingleton<INetworkDiagnosticsService, MacNetworkDiagnosticsService>();
        }
        else
        {
            // Any other OS without JALVITEC_PLATFORM fails here at startup, before a window is created.
            throw new PlatformNotSupportedException("Jalvitec は Windows と macOS のみサポートしています。");
        }

        // The factory passes the value ISettingsService.Current has when UpdateService is first
        // resolved.
        services.AddSingleton(sp => new UpdateService(sp.GetRequiredService<ISettingsService>().Current));
        services.AddSingleton<VersionViewModel>();
        services.AddSingleton<DnsSettingsViewModel>();
        services.AddSingleton<NetworkDiagnosticsViewModel>();
        services.AddSingleton<AutoOptimizationViewModel>();
        services.AddSingleton<MainWindowViewModel>();
    }
}
