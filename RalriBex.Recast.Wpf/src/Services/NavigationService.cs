/*
 * Keeps one running copy per executable path, and tracks across processes how many main windows
 * are open with a named semaphore whose count rises when a window is created and falls when it
 * closes. StartAsync decides on the UI thread whether this process exits at once or stays with a
 * tray icon and possibly the main window. A process exits if another copy already runs, or if it
 * was launched with arguments while the semaphore exists and no window is open. If it stays, one
 * worker thread stops the app once the shared count is zero, and another opens the main window
 * whenever a later launch signals the named event.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.Runtime.ConstrainedExecution;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace RalriBex.Recast.Wpf.Services
{
    /// <summary>
    /// Derives from CriticalFinalizerObject so its finalizer, which gives back this window's unit
    /// of the count, runs as a critical finalizer; the host calls StartAsync and StopAsync as an
    /// IHostedService.
    /// </summary>
    public class NavigationService : CriticalFinalizerObject, IHostedService
    {
        private readonly IHostApplicationLifetime applicationLifetime;
        private readonly Application application;
        private readonly IServiceProvider provider;
        private readonly ILogger<NavigationService> logger;
        /// <summary>
        /// Named auto-reset event shared by all copies; each Set wakes one waiter, namely the
        /// running copy's OpenWindowEvent thread.
        /// </summary>
        private readonly EventWaitHandle openWindowEvent;
        /// <summary>
        /// True when any command-line argument is given; such launches never signal the open-window
        /// event.
        /// </summary>
        private readonly bool startedFromComponent;
        /// <summary>
        /// Named semaphore whose count is the number of main windows open across processes;
        /// semaphoreCreated is false when another process already holds the name, in which case the
        /// existing count is shared.
        /// </summary>
        private readonly Semaphore semaphore;
        private readonly Thread semaphoreThread;
        private readonly Thread windowEventThread;
        /// <summary>
        /// Requested with initial ownership; processCheckMutexCreated is false when the name
        /// already existed, and only then does CloseAppIfAppIsRunning look for a running copy.
        /// </summary>
        private readonly System.Threading.Mutex processCheckMutex;
        private System.Windows.Forms.NotifyIcon notifyIcon;
        private readonly bool semaphoreCreated;
        private readonly bool processCheckMutexCreated;
        private Window currentWindow;

        public NavigationService(
            IHostApplicationLifetime applicationLifetime,
            Application application,
            IServiceProvider provider,
            string[] args,
            ILogger<NavigationService> logger)
        {
            this.applicationLifetime = applicationLifetime;
            this.application = application;
            this.provider = provider;
            this.logger = logger;
            this.openWindowEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "RalriBexRecastWindowEvent");
            this.startedFromComponent = args.Length > 0;
            this.semaphore = new Semaphore(0, Int32.MaxValue, "RalriBexRecastSemaphore", out semaphoreCreated);
            this.semaphoreThread = new Thread(WaitSemaphore);
            this.windowEventThread = new Thread(OpenWindowEvent);
            this.processCheckMutex = new System.Threading.Mutex(true, "RalriBexRecastProcessCheckMutex", out processCheckMutexCreated);
            logger.LogInformation($"Instanced From component: {startedFromComponent}, Mutex created: {processCheckMutexCreated}, Semaphore created: {semaphoreCreated}");
        }

        /// <summary>
        /// Runs on windowEventThread with the ApplicationStopped token; the 500 ms timeout lets the
        /// loop notice cancellation, and StartMainWindow is marshalled to the UI thread because it
        /// creates WPF objects.
        /// </summary>
        void OpenWindowEvent(object obj)
        {
            var stoppingToken = (CancellationToken)obj;
            try
            {
                while (!stoppingToken.IsCancellationRequested)
                {
                    if (this.openWindowEvent.WaitOne(500))
                    {
                        this.logger.LogInformation("Open window event signaled, opening MainWindow");
                        application.Dispatcher.Invoke(this.StartMainWindow);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Open window event thread exception.");
            }
            logger.LogInformation("Open window event thread has exited");
        }

        /// <summary>
        /// Polls the shared count every 500 ms and ends once the app has been asked to stop, e.g.
        /// soon after the last main window in any process closes.
        /// </summary>
        void WaitSemaphore(object obj)
        {
            var stoppingToken = (CancellationToken)obj;
            try
            {
                while (!stoppingToken.IsCancellationRequested)
                {
                    Thread.Sleep(500);
                    if (this.CloseAppIfSemaphoreIsZero())
                    {
                        break;
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Wait semaphore thread exception.");
            }

            logger.LogInformation("Wait semaphore thread has exited");
        }

        /// <summary>
        /// A successful WaitOne(0) takes one unit, so it is released again at once and the count is
        /// unchanged; a failed wait means the count is zero. Returns true only when stopping.
        /// </summary>
        private bool CloseAppIfSemaphoreIsZero()
        {
            if (this.semaphore.WaitOne(0))
            {
                this.semaphore.Release();
                return false;
            }

            logger.LogInformation("Semaphore has reached zero, closing this app instance");
            applicationLifetime.StopApplication();
            return true;
        }

        /// <summary>
        /// Called only inside the dispatcher callback in StartAsync; both click and double-click
        /// route to StartMainWindow.
        /// </summary>
        private void CreateTrayIcon()
        {
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(new System.ComponentModel.Container());
            this.notifyIcon.Icon = new System.Drawing.Icon(Application.GetResourceStream(new Uri("pack://application:,,,/app.ico")).Stream);
            this.notifyIcon.Text = "RalriBex MagicCam";
            this.notifyIcon.Click += NotifyIcon_Click;
            this.notifyIcon.DoubleClick += NotifyIcon_Click;
            this.notifyIcon.Visible = true;
        }

        private void NotifyIcon_Click(object sender, EventArgs e)
        {
            try
            {
                logger.LogInformation("Notify icon clicked, opening MainWindow");
                StartMainWindow();
            }
            catch (Exception ex)
            {
                this.logger.LogWarning(ex, "Notify icon click exception");
            }
        }

        /// <summary>
        /// Creates a window only when neither WPF's MainWindow nor currentWindow is set, otherwise
        /// brings the existing one forward; as async void it returns to the caller once the window
        /// is shown.
        /// </summary>
        private async void StartMainWindow()
        {
            if (application.MainWindow == null && this.currentWindow == null)
            {
                logger.LogInformation("Creating MainWindow");
                // Counts this window before it exists, so the semaphore thread does not see zero
                // while it opens.
                this.semaphore.Release();
                var windowTcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
                using (var currentScope = this.provider.CreateScope())
                using (var window = currentScope.ServiceProvider.GetRequiredService<MainWindow>())
                {
                    this.currentWindow = window;
                    window.Closed += Window_Closed;
                    window.Show();
                    window.Activate();

                    // Completes only when Window_Closed sets the result, so the scope and window
                    // are disposed after the window closes.
                    await windowTcs.Task;

                    void Window_Closed(object sender, System.EventArgs args)
                    {
                        window.Closed -= Window_Closed;
                        logger.LogInformation("MainWindow closed");
                        // Gives back this window's unit; if the count becomes zero, the semaphore
                        // thread stops the app on its next poll.
                        this.ClearWindowAndSetSemaphore();
                        windowTcs.TrySetResult(true);
                        if (Debugger.IsAttached)
                        {
                            this.applicationLifetime.StopApplication();
                        }
                    }
                }
            }
            else
            {
                logger.LogInformation("Showing existing MainWindow");
                application.MainWindow.Show();
                application.MainWindow.Activate();
            }
        }

        /// <summary>
        /// The exception hooks are attached first so a crash can still release the window unit;
        /// Invoke returns whether the worker threads should start.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
            Application.Current.DispatcherUnhandledException += OnDispatcherUnhandledException;
            var shouldStartThreads = application.Dispatcher.Invoke(() =>
            {
                // Argument launch while the semaphore already existed: exit if a copy with the
                // same path runs or no window is open anywhere, otherwise stay with only the tray
                // icon.
                if (!this.semaphoreCreated && startedFromComponent)
                {
                    if (this.CloseAppIfAppIsRunning() || this.CloseAppIfSemaphoreIsZero())
                    {
                        return false;
                    }
                    this.CreateTrayIcon();
                }
                else
                {
                    // Plain launch or first holder of the semaphore: exit if a copy already runs,
                    // otherwise show the tray icon and the main window.
                    if (!CloseAppIfAppIsRunning())
                    {
                        this.CreateTrayIcon();
                        this.StartMainWindow();
                        return true;
                    }
                    return false;
                }
                return true;
            });

            if (shouldStartThreads)
            {
                logger.LogInformation("App not closed, starting threads");
                // Both threads get ApplicationStopped, so they run until the host has stopped
                // unless the semaphore loop breaks first.
                this.semaphoreThread.Start(applicationLifetime.ApplicationStopped);
                this.windowEventThread.Start(applicationLifetime.ApplicationStopped);
            }
            else
            {
                logger.LogInformation("App closed");
            }

            return Task.CompletedTask;
        }

        private void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.IsTerminating)
            {
                this.ClearWindowAndSetSemaphore();
                this.notifyIcon?.Dispose();
            }
        }

        /// <summary>
        /// Cleans up only when the exception has not been marked handled.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            if (!e.Handled)
            {
                this.ClearWindowAndSetSemaphore();
                this.notifyIcon?.Dispose();
            }
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            this.notifyIcon?.Dispose();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Matches other processes by name and by identical executable path, excluding this one. A
        /// match stops this app and, for a plain launch, signals the running copy to open its
        /// window; returns true when stopping.
        /// </summary>
        private bool CloseAppIfAppIsRunning()
        {
            if (!processCheckMutexCreated)
            {
                var currentProcess = Process.GetCurrentProcess();
                var processPath = currentProcess.MainModule.FileName;

                var processes = from p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processPath))
                                where
                                    p.Id != currentProcess.Id &&
                                    p.MainModule.FileName == processPath
                                select p;

                if (processes.Any())
                {
                    logger.LogInformation($"Process with path exists with id: {processes.First().Id}, closing this app instance and signaling open window event");
                    applicationLifetime.StopApplication();
                    if (!startedFromComponent)
                    {
                        openWindowEvent.Set();
                    }
                    return true;
                }

                logger.LogInformation("No process exsists with path: " + processPath);
            }

            return false;
        }

        ~NavigationService()
        {
            this.ClearWindowAndSetSemaphore();
        }

        /// <summary>
        /// Interlocked.Exchange decrements only when a window was set, so the Closed handler, the
        /// exception hooks and the finalizer together decrement at most once per window.
        /// </summary>
        private void ClearWindowAndSetSemaphore()
        {
            if (Interlocked.Exchange(ref this.currentWindow, null) != null)
            {
                this.semaphore.WaitOne(0);
            }
        }
    }
}
