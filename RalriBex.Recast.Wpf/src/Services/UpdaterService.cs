/*
 * Checks once at host start whether a newer installer is published by comparing this assembly's
 * product version with a version header on the installer download, and caches the installer in the
 * temp folder. State changes are set through the dispatcher and announced by UpdateStateChanged,
 * so subscribers run on the UI thread. Update then launches the cached installer silently and
 * stops the app.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using Microsoft.Extensions.Hosting;
using System.Threading;
using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using System.Windows.Threading;

namespace RalriBex.Recast.Wpf.Services
{
    public class UpdaterService : IHostedService
    {
        private readonly HttpClient http;
        private readonly string updateUrl;
        private readonly FileVersionInfo assemblyFileVersionInfo;
        private readonly IHostApplicationLifetime applicationLifetime;
        private readonly Dispatcher dispatcher;
        private readonly ILogger<UpdaterService> logger;
        /// <summary>
        /// Assigned only by CheckUpdate after a newer version is found.
        /// </summary>
        private string installerPath;

        public event EventHandler UpdateStateChanged;
        public bool IsUpdateAvailable { get; private set; }
        public bool DownloadingUpdate { get; private set; }

        public UpdaterService(
            IConfiguration configuration,
            IHostApplicationLifetime applicationLifetime,
            Dispatcher dispatcher,
            ILogger<UpdaterService> logger)
        {
            this.http = new HttpClient();
            // The "Data:AppUpdateUrl" setting overrides the built-in default.
            this.updateUrl = configuration.GetValue<string>("Data:AppUpdateUrl") ?? @"https://downloads.example/releases/MagicCamSetup.exe";
            this.assemblyFileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            this.applicationLifetime = applicationLifetime;
            this.dispatcher = dispatcher;
            this.logger = logger;
        }

        /// <summary>
        /// Precondition: a prior CheckUpdate returned true, since installerPath is assigned only
        /// there.
        /// </summary>
        public void Update()
        {
            Process.Start(installerPath, "/silent -runAfterUpdate");
            applicationLifetime.StopApplication();
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Not awaited, so host startup does not wait for the network request.
            this.StartUpdateCheck();
            return Task.CompletedTask;
        }

        private async void StartUpdateCheck()
        {
            logger.LogInformation($"Starting update check");
            if (await CheckUpdate())
            {
                dispatcher.Invoke(() =>
                {
                    this.IsUpdateAvailable = true;
                    this.UpdateStateChanged?.Invoke(this, EventArgs.Empty);
                });
            }
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public async Task<bool> CheckUpdate()
        {
            // Nothing is requested and false is returned when ProductVersion does not parse as a
            // Version, e.g. when it carries text after the numbers.
            if (this.updateUrl != null && Version.TryParse(this.assemblyFileVersionInfo.ProductVersion, out Version currentVersion))
            {
                this.logger.LogInformation($"Current version : {currentVersion}");

                try
                {
                    // The 5-second token is passed only to GetAsync, which with
                    // ResponseHeadersRead completes once headers arrive; the body copy below is
                    // not given it.
                    var ctSource = new CancellationTokenSource();
                    ctSource.CancelAfter(TimeSpan.FromSeconds(5));
                    using (var httpResponse = await http.GetAsync(updateUrl, HttpCompletionOption.ResponseHeadersRead, ctSource.Token).ConfigureAwait(false))
                    {
                        if (httpResponse.Headers.TryGetValues("x-ms-meta-AppVersion", out var versionValues) && versionValues.Any())
                        {
                            // Both the version metadata header and Content-MD5 are required. E.g.
                            // current 1.4.0 and published 1.5.0 leads to an update, while 1.5.0
                            // against 1.5.0 does not.
                            if (httpResponse.Content?.Headers?.ContentMD5 != null && Version.TryParse(versionValues.First(), out Version lastVersion))
                            {
                                logger.LogInformation($"Last version: {lastVersion}");
                                logger.LogInformation(currentVersion < lastVersion ? "The application will be updated" : "No update required");
                                if (currentVersion < lastVersion)
                                {
                                    installerPath = Path.Combine(System.IO.Path.GetTempPath(), "RalriBex", "MagicCamUpdate.exe");
                                    Directory.CreateDirectory(Path.GetDirectoryName(installerPath));
                                    // A cached installer is reused only when its MD5 matches the
                                    // header; otherwise it is downloaded again over the old file.
                                    if (!File.Exists(installerPath) || !CheckMD5(installerPath, httpResponse.Content.Headers.ContentMD5))
                                    {
                                        dispatcher.Invoke(() =>
                                        {
                                            this.DownloadingUpdate = true;
                                            this.UpdateStateChanged?.Invoke(this, EventArgs.Empty);
                                        });
                                        using (var tempUpdateStream = File.Create(installerPath, bufferSize: 16 * 1024))
                                        {
                                            await httpResponse.Content.CopyToAsync(tempUpdateStream).ConfigureAwait(false);
                                        }
                                    }
                                    // True whenever a newer version exists, whether the installer
                                    // was downloaded now or reused.
                                    return true;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.logger.LogWarning(ex, "Exception trying download new version");
                }
                finally
                {
                    // Runs on every path inside the try, so DownloadingUpdate is reset and the
                    // event raised even when no update was found or the request failed.
                    dispatcher.Invoke(() =>
                    {
                        this.DownloadingUpdate = false;
                        this.UpdateStateChanged?.Invoke(this, EventArgs.Empty);
                    });
                }
            }
            return false;
        }

        private bool CheckMD5(string filename, byte[] hashToMatch)
        {
            using var md5 = MD5.Create();
            using var stream = File.OpenRead(filename);
            // Both hashes are compared as lowercase hex without dashes, e.g. bytes 0xAB, 0x01 give
            // "AB-01" and then "ab01".
            var hashText = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
            var expectedHash = BitConverter.ToString(hashToMatch).Replace("-", string.Empty).ToLowerInvariant();
            return hashText == expectedHash;
        }
    }
}
