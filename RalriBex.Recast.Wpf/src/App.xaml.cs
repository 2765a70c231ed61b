/*
 * Runs the desktop app on a .NET generic host. Before the first window, the static constructor
 * starts JIT startup profiling and tries to load NVAPI. OnStartup registers the capture, settings,
 * effects, navigation, background and updater services, and sets up debug and rolling-file
 * logging. It then starts the host and keeps it running until the host shuts down, after which it
 * ends the WPF application. OnExit covers the other path: if the window closes first, it stops the
 * host.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RalriBex.Recast.Wpf.Helpers;
using RalriBex.Recast.Wpf.Services;
using RalriBex.Recast.Wpf.ViewModels;
using Serilog;
using Serilog.Events;
using System;
using System.IO;
using System.Runtime;
using System.Windows;
using System.Windows.Threading;

namespace RalriBex.Recast.Wpf
{
    public partial class App : Application
    {
        /// <summary>
        /// Set only after the host has started, so it stays null if startup fails before then;
        /// OnExit copes with that through its null-conditional check.
        /// </summary>
        private IHostApplicationLifetime appLifetime;

        /// <summary>
        /// Runs once, before OnStartup, so profiling and the native library load start as early as
        /// possible.
        /// </summary>
        static App()
        {
            // Setup JIT profile
            ProfileOptimization.SetProfileRoot(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "RalriBex", "Recast", "Profile"));
            // Records the methods compiled at startup into this file; on later runs the runtime
            // compiles them ahead on background threads to shorten startup.
            ProfileOptimization.StartProfile("Startup.Profile");

            // Try to preload NVAPI dynamic library
            NvApiLoader.TryLoad();
        }

        public IHost AppHost { get; private set; }

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            AppHost = Host.CreateDefaultBuilder(e.Args)
                .ConfigureServices((context, services) =>
                {
                    services.Configure<Microsoft.Extensions.Hosting.HostOptions>(o =>
                    {
                        // Gives the hosted services up to 30 seconds in total to finish StopAsync
                        // before the host stops waiting.
                        o.ShutdownTimeout = TimeSpan.FromSeconds(30);
                    });

                    // Each hosted service is resolved from its singleton registration, so the host
                    // runs the same instance that other classes receive when they ask for that
                    // service.
                    services.AddHostedService(x => x.GetRequiredService<VideoCaptureService>());
                    services.AddHostedService(x => x.GetRequiredService<AudioCaptureService>());

                    services.AddHostedService(x => x.GetRequiredService<SettingsService>());
                    services.AddHostedService(x => x.GetRequiredService<EffectsService>());

                    // NavigationService has no singleton registration; it is built here so it can
                    // get the startup command-line arguments and the service provider itself.
                    services.AddHostedService(x => new NavigationService(
                        x.GetRequiredService<IHostApplicationLifetime>(), 
                        x.GetRequiredService<Application>(),
                        x,
                        e.Args,
                        x.GetRequiredService<ILogger<NavigationService>>()));

                    services.AddHostedService(x => x.GetRequiredService<BackgroundAudioService>());
                    services.AddHostedService(x => x.GetRequiredService<BackgroundVideoService>());
                    
                    services.AddHostedService(x => x.GetRequiredService<UpdaterService>());

                    services.AddSingleton<Application>(this);
                    services.AddSingleton<SettingsService>();
                    services.AddSingleton<UpdaterService>();
                    services.AddSingleton<VideoCaptureService>();
                    services.AddSingleton<AudioCaptureService>();
                    services.AddSingleton<EffectsService>();
                    // Hands out the application's own UI-thread dispatcher, so services can
                    // marshal work back onto the UI thread.
                    services.AddSingleton<Dispatcher>(x => Dispatcher);
                    services.AddSingleton<BackgroundAudioService>();
                    services.AddSingleton<BackgroundVideoService>();
                    services.AddScoped<MainViewModel>();
                    services.AddScoped<MainWindow>();
                })
                .ConfigureLogging((context, builder) =>
                {

                    var logPath = Path.Combine(
                        new[]
                        {
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "RalriBex",
                            "Recast",
                            "Logs",
                            "log.txt"
                        });

                    // Information level and above goes to a file that rolls daily; 31 files are
                    // kept, and each file is capped at 1024³ = 1,073,741,824 bytes (1 GiB).
                    // ReadFrom.Configuration applies any Serilog settings found in the host
                    // configuration.
                    var fileLogger  = new LoggerConfiguration()
                        .ReadFrom.Configuration(context.Configuration)
                        .WriteTo.File(
                            logPath,
                            restrictedToMinimumLevel: LogEventLevel.Information,
                            rollingInterval: RollingInterval.Day,
                            retainedFileCountLimit: 31,
                            fileSizeLimitBytes: 1024 * 1024 * 1024,
                            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                        .CreateLogger();


                    builder.AddDebug();
                    builder.AddSerilog(fileLogger);
                })
                .Build();

            // Hosted services start in the order they were registered: capture, settings, effects,
            // navigation, background, then updater.
            await AppHost.StartAsync();

            // Kept so that OnExit can tell whether the host has already stopped.
            appLifetime = AppHost.Services.GetService<IHostApplicationLifetime>();
            // Returns only once the host has fully stopped, for example after a service calls
            // StopApplication.
            await AppHost.WaitForShutdownAsync();

            // Ends the WPF application and raises OnExit; by then ApplicationStopped has fired, so
            // OnExit does not stop the host a second time.
            Shutdown();
            AppHost.Dispose();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);

            // If the window closes first, the host is still running and is stopped here; the exit
            // waits for it, so the process does not end while the services are stopping. The check
            // skips a second stop when the shutdown began on the host side.
            if (appLifetime?.ApplicationStopped.IsCancellationRequested != true)
                AppHost.StopAsync().GetAwaiter().GetResult();
        }
    }
}
