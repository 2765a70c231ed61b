/*
 * One test checks the reset commands of a robot catalogue entry. The other saves the chosen
 * devices and current effects through one service, then restores them into a new SettingsService
 * and a new EffectsService. WaitForSavedSettings loads settings.json into fresh instances until a
 * condition holds, saving again between tries. It makes up to 100 tries 50 ms apart, about 5
 * seconds, and then throws with the file's contents.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using RalriBex.Recast.Wpf.Models;
using RalriBex.Recast.Wpf.Models.Parameters;
using RalriBex.Recast.Wpf.Services;
using Xunit;

namespace RalriBex.Recast.Wpf.Tests
{
    [Collection(AppDataFolder.Name)]
    public class SettingsTests
    {
        [Fact]
        public void ResetParametersPutsDefaultsBackAndIsDisabledWhenNoneDiffers()
        {
            var entry = AppDataFolder.StartedEffectsService().GetAudioEffects().Single(e => e.Id == "robot");
            // The robot's parameters are taken by position: first an int frequency, then a double
            // amplitude.
            var frequency = (IntEffectParameter)entry.Parameters[0];
            var amplitude = (DoubleEffectParameter)entry.Parameters[1];
            int changes = 0;
            entry.ResetParameters.CanExecuteChanged += (s, e) => changes++;
            Assert.False(entry.ResetParameters.CanExecute(null));

            frequency.Value = 1000;
            amplitude.Value = 0.25;

            // Only the first change turns the command on, yet the event is raised twice, once for
            // each value change.
            Assert.Equal(2, changes);
            Assert.True(entry.ResetParameters.CanExecute(null));
            // The parameter's own reset command follows the same rule as the entry's: it can run
            // only while the value differs from its default.
            Assert.True(frequency.ResetValue.CanExecute(null));
            entry.ResetParameters.Execute(null);
            Assert.Equal(frequency.Default, frequency.Value);
            Assert.Equal(amplitude.Default, amplitude.Value);
            Assert.False(entry.ResetParameters.CanExecute(null));
            Assert.False(frequency.ResetValue.CanExecute(null));
        }

        [Fact]
        public void SavedDevicesAndEffectsAreRestoredOntoTheCatalogue()
        {
            var settings = new SettingsService();
            var service = AppDataFolder.StartedEffectsService(settings);
            var robot = service.GetAudioEffects().Single(e => e.Id == "robot");
            var overlay = service.GetVideoEffects().Single(e => e.Id == "overlay");
            ((IntEffectParameter)robot.Parameters[0]).Value = 999;
            ((FileEffectParameter)overlay.Parameters[0]).Value = "/logos/logo.png";
            settings.AudioDevice = "microphone-1";
            settings.VideoDevice = "camera-1";
            // An effect whose id is not in the catalogue, used to see how restoring handles
            // unknown ids.
            var gone = new Effect { Id = "retired", Name = "Retired" };
            service.CurrentAudioEffects = new[] { robot };
            service.CurrentVideoEffects = new[] { overlay, gone };

            // Waits until the file shows both video effects, the last of the changes above to be
            // saved.
            var restored = WaitForSavedSettings(settings, s => s.VideoEffects?.Length == 2);
            var restoredService = AppDataFolder.StartedEffectsService(restored);

            Assert.Equal("microphone-1", restored.AudioDevice);
            Assert.Equal("camera-1", restored.VideoDevice);
            var audio = Assert.Single(restoredService.CurrentAudioEffects);
            // Restored effects are the catalogue's own instances, not copies of them.
            Assert.Same(restoredService.GetAudioEffects().Single(e => e.Id == "robot"), audio);
            Assert.Equal(999, Assert.IsType<IntEffectParameter>(audio.Parameters[0]).Value);
            // The saved value 999 is applied, while the limits, such as MaxValue, still come from
            // the catalogue's parameter.
            Assert.Equal(2000, ((IntEffectParameter)audio.Parameters[0]).MaxValue);
            Assert.IsType<DoubleEffectParameter>(audio.Parameters[1]);
            Assert.Equal(2, restoredService.CurrentVideoEffects.Length);
            var file = Assert.IsType<FileEffectParameter>(restoredService.CurrentVideoEffects[0].Parameters[0]);
            Assert.Equal("/logos/logo.png", file.Value);
            // The file parameter also keeps the catalogue's extension filter beside its restored
            // path.
            Assert.Equal("Image files (*.jpg;*.png)|*.jpg;*.png", file.AllowedExtensions);
            // The unknown id restores as a null slot, so the list keeps its length and the overlay
            // keeps its position.
            Assert.Null(restoredService.CurrentVideoEffects[1]);
        }

        /// <summary>
        /// Save runs in the background, and other tests' services may still be saving: reads
        /// settings.json until it shows the expected state, saving again meanwhile.
        /// </summary>
        private static SettingsService WaitForSavedSettings(SettingsService source, Func<SettingsService, bool> saved)
        {
            for (int i = 0; i < 100; i++)
            {
                // A new instance on each try, so StartAsync reads the file again rather than
                // reusing earlier state.
                var settings = new SettingsService();
                settings.StartAsync(CancellationToken.None).Wait();
                if (saved(settings))
                {
                    return settings;
                }

                source.Save();
                Thread.Sleep(50);
            }

            // Gives up with the file's contents, or a note that there is no file, as the exception
            // message.
            throw new TimeoutException(File.Exists(AppDataFolder.SettingsFile) ? File.ReadAllText(AppDataFolder.SettingsFile) : "no settings.json");
        }
    }
}
