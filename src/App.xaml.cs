using HiCbtr.Common;
using HiMech.Mechanism;
using HiNC_2025_win_desktop.Geom;
using HiNC_2025_win_desktop.Logging;
using HiNC_2025_win_desktop.Mech.Fixtures;
using HiNC_2025_win_desktop.Mech.MachiningChains;
using HiNC_2025_win_desktop.Mech.ToolHouse;
using HiNC_2025_win_desktop.Mech.Topo;
using HiNC_2025_win_desktop.Mech.Workpieces;
using HiNC_2025_win_desktop.Mission;
using Hi.MachiningProcs;
using HiNC_2025_win_desktop.Numerical.Controller;
using HiNC_2025_win_desktop.Preference;
using HiNC_2025_win_desktop.Resources.Localization;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.CoreRegistrations;
using Hi.Geom;
using Hi.HiNcKits;
using HiNcKits.HiPriRegs.Scripting;
using HiNcKits.HiPriRegs.SinCalibs;
using HiNcKits.HiPriRegs.SinControls;
using HiNcKits.HiPriRegs.Toolpaths;
using HiNcSimulation.HiPriRegs.MechanismVisualizations;
using HiNcSimulation.HiPriRegs.SimulationMachinings;
using HiNcSimulation.HiPriRegs.SimulationTasks;
using HiNcSimulation.HiPriRegs.TwoDRenderings;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace HiNC_2025_win_desktop;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    #region 依赖注入

    private IHost _host = null!;
    public static IServiceProvider ServiceProvider { get; private set; } = null!;

    #endregion

    #region 日志支持

    private ILogger<App> _logger = null!;

    #endregion

    protected override void OnStartup(StartupEventArgs e)
    {
        // High, not RealTime: a RealTime process outranks system input even from its Normal
        // threads, which can starve the keyboard and freeze the machine.
        Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.High;//主优先级,非必
        Thread.CurrentThread.Priority = ThreadPriority.Normal;

        base.OnStartup(e);

        #region 设置日志

        // 创建 Serilog 日志记录器
        // Providers added to the host's logger factory are written to through this collection.
        var providers = new LoggerProviderCollection();
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                "logs/log-.txt",
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                retainedFileCountLimit: 30, // 保留 30 个文件
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}"
            )
            .WriteTo.Providers(providers)
            .CreateLogger();

        #endregion

        // Log.Logger must be built before the host so UseSerilog routes host and DI logging into
        // the same sinks.
        _host = Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration((context, config) =>
            {
                var env = context.HostingEnvironment;
                config.SetBasePath(Directory.GetCurrentDirectory())
                    .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                    .AddJsonFile($"appsettings.{env.EnvironmentName}.json", optional: true, reloadOnChange: true);
            })
            .UseSerilog(providers: providers)
            .ConfigureServices((context, services) =>
            {
                ConfigureServices(context.Configuration, services);
            })
            .Build();

        ServiceProvider = _host.Services;

        // Resolving the logger and services here requires Build to have completed and
        // ServiceProvider to be set.
        _logger = ServiceProvider.GetRequiredService<ILogger<App>>();

        LocalApp.AppBegin(_logger);

        InitializeLanguage();

        var mainWindow = ServiceProvider.GetRequiredService<MainWindow>();
        // The program ends when this window closes, even while hidden singleton windows remain.
        MainWindow = mainWindow;
        ShutdownMode = ShutdownMode.OnMainWindowClose;

        // 加入不通知扩展日志。
        var loggerFactory = ServiceProvider.GetRequiredService<ILoggerFactory>();
        // The provider is added after MainWindow is resolved because it writes to that window's
        // text box through its dispatcher.
        loggerFactory.AddProvider(new BriefMessageLoggerProvider(
            mainWindow.Dispatcher, mainWindow.BriefMessageTextBox));

        mainWindow.Show();

        // Teardown order matters: the host stops and is disposed before Serilog is flushed, so
        // shutdown messages still reach the sinks. The handler waits for the host to stop, since
        // the process ends once Exit returns.
        Exit += (s, args) =>
        {
            _host.StopAsync().GetAwaiter().GetResult();
            _host.Dispose();
            LocalApp.AppEnd();
            Log.CloseAndFlush();
        };
    }

    private void ConfigureServices(IConfiguration configuration, IServiceCollection services)
    {
        // 全局配置和服务
        services.AddSingleton(configuration);

        services.AddSingleton<LocalProjectService>();

        services.AddSingleton<UserService>(serviceProvider =>
        {
            var logger = serviceProvider.GetRequiredService<ILogger<UserService>>();
            var service = new UserService(logger);

            // A relative path, so the file is looked up in the current directory. The path is set
            // even before the file exists, so the first saved preference creates it; without the
            // file the service keeps its default configuration.
            string path = "UserConfig.xml";
            service.UserConfigPath = path;
            UserConfig.Reg();
            if (File.Exists(path))
            {
                var progress = ActionProgress<object>.FromLogger(logger);
                service.UserConfig = XFactory.GenByFile<UserConfig>(
                    ".", path, progress, true);
            }
            return service;
        });

        // 服务
        services.AddSingleton<LanguageManager>();
        // MainWindow is a singleton, so the instance shown at startup is the one every later
        // resolve returns.
        services.AddSingleton<MainWindow>();
        services.AddSingleton<StepPresentPreferenceWindow>();
        services.AddSingleton<MachiningChainWindow>();

        // Transient windows give a new instance per resolve, so each open gets fresh state;
        // singleton windows keep theirs between openings.
        services.AddTransient<ToolHouseWindow>();
        services.AddTransient<FixtureWindow>();
        services.AddTransient<WorkpieceWindow>();
        services.AddSingleton<ControllerWindow>();
        services.AddTransient<GeometryManagementWindow>();
        services.AddSingleton<TransformerDemoWindow>();
        services.AddTransient<MissionWindow>();
    }

    private void InitializeLanguage()
    {
        try
        {
            // 初始化语言管理器（现在不依赖 MainWindow）
            var languageManager = ServiceProvider.GetRequiredService<LanguageManager>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    /// <summary>
    /// 测试时直接引用演示示范命名空间。
    /// </summary>
    private async void InitializeDebugProject(MainWindow mainWindow)
    {
        try
        {
            // 延迟初始化，确保 UI 已经完全加载
            await mainWindow.Dispatcher.InvokeAsync(() =>
            {
            }, System.Windows.Threading.DispatcherPriority.ContextIdle);

            var localProjectService = ServiceProvider.GetRequiredService<LocalProjectService>();

            // Subscribing before loading means the demo guide is added to the project this load
            // raises the change event for.
            Sample.Coloring.DemoColorGuide.DemoStepColoring(localProjectService);

            await mainWindow.LoadProjectAsync(@"C:\HiNC-Admin\Projects\DemoRalleRo\win-desktop-Main.hincproj");
            
            localProjectService.PacePlayer.Start();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

}
