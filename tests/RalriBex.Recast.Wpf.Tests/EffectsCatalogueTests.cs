/*
 * Compares the catalogue of a started EffectsService with two fixed tables that map ids to effect
 * types. The table keys must be exactly the catalogue's ids, in any order. Creating each entry
 * must give an instance of exactly the mapped type, or null where the table holds null. A second
 * test sets the file parameter of the video effects that have one, right after creating them and
 * before any frame is drawn, and passes if nothing throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalriBex.Recast.Wpf.Effects;
using RalriBex.Recast.Wpf.Effects.Audio;
using RalriBex.Recast.Wpf.Effects.Image;
using RalriBex.Recast.Wpf.Models.Parameters;
using RalriBex.Recast.Wpf.Services;
using Xunit;

namespace RalriBex.Recast.Wpf.Tests
{
    [Collection(AppDataFolder.Name)]
    public class EffectsCatalogueTests
    {
        /// <summary>
        /// A null type means CreateVideoEffect must return null for that entry. Keys are matched
        /// against entry ids exactly, case included.
        /// </summary>
        private static readonly Dictionary<string, Type> VideoTypes = new Dictionary<string, Type>
        {
            ["None"] = null,
            ["BackgroundMask"] = typeof(BackgroundEffect),
            ["overlay"] = typeof(ScreenOverlay),
            ["beautify"] = typeof(BeautifyEffect),
            ["greenScreen"] = typeof(GreenScreen),
            ["CRT"] = typeof(CRTEffect),
            ["sepia"] = typeof(SepiaEffect),
            ["nashville"] = typeof(NashvilleEffect),
            ["BackTo1977"] = typeof(BackTo1977Effect),
            ["valencia"] = typeof(ValenciaEffect),
            ["walden"] = typeof(WaldenEffect),
            ["lomo"] = typeof(LomoEffect),
            ["kelvin"] = typeof(KelvinEffect),
            ["xpro"] = typeof(XProEffect),
            ["hudson"] = typeof(HudsonEffect),
            ["sierra"] = typeof(SierraEffect),
            ["amaro"] = typeof(AmaroEffect),
            ["rise"] = typeof(RiseEffect),
            ["inkwell"] = typeof(InkwellEffect),
            ["hefe"] = typeof(HefeEffect),
            ["brannan"] = typeof(BrannanEffect),
            ["mirror"] = typeof(MirrorEffect),
            ["magnify"] = typeof(MagnifyEffect),
            ["negative"] = typeof(NegativeEffect),
            ["pixelate"] = typeof(PixelateEffect),
            ["thermal"] = typeof(ThermalEffect),
            ["cartoon"] = typeof(ToonEffect),
            ["edge"] = typeof(EdgeEffect),
            ["c64"] = typeof(C64Effect),
            ["gameBoy"] = typeof(GameBoyEffect),
            ["nightVision"] = typeof(NightVisionEffect),
        };

        private static readonly Dictionary<string, Type> AudioTypes = new Dictionary<string, Type>
        {
            ["None"] = null,
            ["dtln"] = typeof(DTLNDenoiserEffect),
            ["flanger"] = typeof(FlangerAudioEffect),
            ["delay"] = typeof(DelayAudioEffect),
            ["robot"] = typeof(RobotAudioEffect),
            ["distort"] = typeof(DistortAudioEffect),
            ["pitchShift"] = typeof(PitchShiftAudioEffect),
            ["reverb"] = typeof(ReverbAudioEffect),
        };

        [Fact]
        public void EveryCatalogueEntryCreatesTheEffectItIsRegisteredWith()
        {
            var service = AppDataFolder.StartedEffectsService();

            // Both sides are sorted, so only the set of ids matters. An id listed twice in the
            // catalogue would still fail, because the table cannot hold it twice.
            Assert.Equal(VideoTypes.Keys.OrderBy(k => k), service.GetVideoEffects().Select(e => e.Id).OrderBy(k => k));
            Assert.Equal(AudioTypes.Keys.OrderBy(k => k), service.GetAudioEffects().Select(e => e.Id).OrderBy(k => k));
            foreach (var entry in service.GetVideoEffects())
            {
                // A using declaration accepts null, so the entry that creates no effect needs no
                // special case, and each effect is disposed before the next one is created.
                using var effect = service.CreateVideoEffect(entry);
                Assert.Equal(VideoTypes[entry.Id], effect?.GetType());
            }

            foreach (var entry in service.GetAudioEffects())
            {
                var effect = service.CreateAudioEffect(entry);
                // GetType must match exactly, so a subclass of the mapped type would fail.
                Assert.Equal(AudioTypes[entry.Id], effect?.GetType());
                (effect as IDisposable)?.Dispose();
            }
        }

        [Fact]
        public void AFileChosenBeforeTheFirstFrameWaitsForTheDevice()
        {
            var service = AppDataFolder.StartedEffectsService();

            foreach (var id in new[] { "BackgroundMask", "greenScreen", "overlay" })
            {
                var entry = service.GetVideoEffects().Single(e => e.Id == id);
                using var effect = service.CreateVideoEffect(entry);
                // Single requires each of these effects to have exactly one file parameter. The
                // test has no assert: it passes if setting the file on a fresh effect throws
                // nothing.
                entry.Parameters.OfType<FileEffectParameter>().Single().Value = "background.png";
            }
        }
    }
}
