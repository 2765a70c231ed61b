using System;
using System.IO;
using System.Threading;
using RalriBex.Recast.Wpf.Services;
using Xunit;

namespace RalriBex.Recast.Wpf.Tests
{
    /// <summary>
    /// Points LocalApplicationData (XDG_DATA_HOME) at a fresh temporary folder, so settings.json
    /// is written there; tests that touch it run one at a time.
    /// </summary>
    [CollectionDefinition(Name)]
    public class AppDataFolder
    {
        public const string Name = "Application data";

        static AppDataFolder()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("recast-tests").FullName);
        }

        public static string SettingsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalriBex", "Recast", "settings.json");

        /// <summary>An effects service started as the app starts it, over the given settings.</summary>
        public static EffectsService StartedEffectsService(SettingsService settings = null)
        {
            settings ??= new SettingsService();
            var service = new EffectsService(null, settings);
            service.StartAsync(CancellationToken.None).Wait();
            return service;
        }
    }
}
