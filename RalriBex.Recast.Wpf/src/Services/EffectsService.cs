/*
 * Keeps the catalogue of video and audio effects the app offers, along with the user's current
 * selection of each. On host start, LoadEffects fills two dictionaries that map an Effect
 * descriptor (id, name, description, default parameters) to the class that implements it. A "None"
 * descriptor maps to no type. The saved selections in SettingsService are then matched back to
 * these descriptors by Id. The CurrentVideoEffects and CurrentAudioEffects setters write each new
 * selection through to SettingsService and save it at once, while CreateVideoEffect and
 * CreateAudioEffect turn a chosen descriptor into a live effect instance that carries its
 * parameters, either shared or cloned.
 */
using Microsoft.Extensions.Hosting;
using RalriBex.Recast.Wpf.Effects;
using RalriBex.Recast.Wpf.Effects.Audio;
using RalriBex.Recast.Wpf.Effects.Image;
using RalriBex.Recast.Wpf.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RalriBex.Recast.Wpf.Services
{
    /// <summary>
    /// Runs as a hosted service so that StartAsync fires when the host starts; until then both
    /// catalogues are empty and both current selections are null.
    /// </summary>
    public class EffectsService : IHostedService
    {
        private readonly IServiceProvider serviceProvider;
        private readonly SettingsService settingsService;

        /// <summary>
        /// These are the backing fields for the selections; the properties read them and also
        /// persist on write. Each array may hold null slots for saved ids that matched no
        /// registered descriptor (see StartAsync).
        /// </summary>
        private Effect[] currentVideoEffects;
        private Effect[] currentAudioEffects;

        public Effect[] CurrentVideoEffects
        {
            get
            {
                return currentVideoEffects;
            }
            set
            {
                currentVideoEffects = value;
                // Writing through on every assignment keeps the stored settings in step with the
                // in-memory selection, at the cost of one Save per assignment.
                settingsService.VideoEffects = value;
                settingsService.Save();
            }
        }
        /// <summary>
        /// Uses the same write-through as CurrentVideoEffects, but stores into the audio settings.
        /// </summary>
        public Effect[] CurrentAudioEffects
        {
            get
            {
                return currentAudioEffects;
            }
            set
            {
                currentAudioEffects = value;
                settingsService.AudioEffects = value;
                settingsService.Save();
            }
        }


        /// <summary>
        /// Each catalogue maps a descriptor to the concrete type that the Create methods
        /// instantiate, or to null for the "None" entry so that choosing it yields no instance. The
        /// keys are the descriptor objects built in LoadEffects, and StartAsync later updates them
        /// in place with restored parameters.
        /// </summary>
        private readonly Dictionary<Effect, Type> videoEffects = new Dictionary<Effect, Type>();
        private readonly Dictionary<Effect, Type> audioEffects = new Dictionary<Effect, Type>();

        public EffectsService(IServiceProvider serviceProvider, SettingsService settingsService)
        {
            this.serviceProvider = serviceProvider;
            this.settingsService = settingsService;
        }

        /// <summary>
        /// Returns the dictionary's live key collection rather than a copy, so it is empty before
        /// StartAsync and afterwards reflects the descriptors with their restored parameters.
        /// </summary>
        public IEnumerable<Effect> GetVideoEffects()
        {
            return videoEffects.Keys;
        }

        public IEnumerable<Effect> GetAudioEffects()
        {
            return audioEffects.Keys;
        }

        /// <summary>
        /// Returns null when value is null, when it is not a key in the video catalogue, or when it
        /// maps to no type (the "None" entry). Otherwise it builds the mapped type and hands it the
        /// descriptor's parameters. With clone false the descriptor's own list is passed as is, so
        /// the effect receives the same parameter objects. With clone true each parameter is
        /// deep-copied first, so the instance starts from its own copies.
        /// </summary>
        public IVideoEffect CreateVideoEffect(Effect value, bool clone = false)
        {
            if (value != null && videoEffects.TryGetValue(value, out var effectType) && effectType != null)
            {
                // The cast requires every registered video type to implement IVideoEffect, and
                // Activator.CreateInstance throws for a type without a public parameterless
                // constructor.
                var effect = (IVideoEffect)Activator.CreateInstance(effectType);

                if (clone)
                {
                    effect.SetParameters(CloneEffectParameters(value.Parameters));
                }
                else
                {
                    effect.SetParameters(value.Parameters);
                }

                return effect;
            }

            return null;
        }

        /// <summary>
        /// Performs the same lookup, null cases and construction as CreateVideoEffect, against the
        /// audio catalogue and IAudioEffect.
        /// </summary>
        public IAudioEffect CreateAudioEffect(Effect value, bool clone = false)
        {
            if (value != null && audioEffects.TryGetValue(value, out var effectType) && effectType != null)
            {
                var effect = (IAudioEffect)Activator.CreateInstance(effectType);

                if (clone)
                {
                    effect.SetParameters(CloneEffectParameters(value.Parameters));
                }
                else
                {
                    effect.SetParameters(value.Parameters);
                }

                return effect;
            }

            return null;
        }

        /// <summary>
        /// Deep-copies a parameter list by round-tripping each item through System.Text.Json,
        /// keeping the original order. Only what the serializer writes survives the copy, so state
        /// held in fields or in non-public properties is not carried over. Each parameter type must
        /// also be one the deserializer can construct. The list must not be null, and an empty list
        /// yields an empty copy.
        /// </summary>
        private IEnumerable<IEffectParameter> CloneEffectParameters(IList<IEffectParameter> parameters)
        {
            var effectParameters = new List<IEffectParameter>();

            foreach (var parameter in parameters)
            {
                // Use json to serialize and deserialize
                string json = JsonSerializer.Serialize(parameter, parameter.GetType());
                // Passing the runtime type instead of IEffectParameter does two things: the
                // serializer writes the concrete type's properties, and it can build an instance
                // at all, since System.Text.Json cannot deserialize into an interface.
                effectParameters.Add((IEffectParameter)JsonSerializer.Deserialize(json, parameter.GetType()));
            }

            return effectParameters;
        }

        /// <summary>
        /// LoadEffects must run first, because restoring the saved selection looks descriptors up
        /// in the catalogues it fills. On an Id match, the saved parameters replace the
        /// descriptor's own parameters in place, so later callers of GetVideoEffects see the
        /// restored values as well. Entries are added whether or not they matched, so an unknown Id
        /// or a null entry becomes a null slot at the same position. For example, saved video ids
        /// [sepia, gone] give [sepia descriptor, null].
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            LoadEffects();

            // Select lastest chosen effect and populate with saved parameters
            var chosenVideoEffects = new List<Effect>();
            // With no saved list, the selection becomes an empty array rather than null.
            if (settingsService.VideoEffects != null)
            {
                foreach (var item in settingsService.VideoEffects)
                {
                    // item?.Id keeps a null saved entry from throwing. Its Id compares as null,
                    // and every descriptor registered in LoadEffects has a non-null Id, so it
                    // matches nothing.
                    var effect = GetVideoEffects().FirstOrDefault(x => x.Id == item?.Id);
                    if (effect != null)
                    {
                        effect.Parameters = item.Parameters;
                    }
                    chosenVideoEffects.Add(effect);
                }
            }
            var chosenAudioEffects = new List<Effect>();
            if (settingsService.AudioEffects != null)
            {
                foreach (var item in settingsService.AudioEffects)
                {
                    var effect = GetAudioEffects().FirstOrDefault(x => x.Id == item?.Id);
                    if (effect != null)
                    {
                        effect.Parameters = item.Parameters;
                    }
                    chosenAudioEffects.Add(effect);
                }
            }

            // Assigning through the properties rather than the fields writes the resolved
            // descriptors back to SettingsService and saves twice, audio first and then video.
            // After this the stored settings hold the catalogue's own descriptor objects, null
            // slots included.
            CurrentAudioEffects = chosenAudioEffects.ToArray();
            CurrentVideoEffects = chosenVideoEffects.ToArray();

            return Task.CompletedTask;
        }

        /// <summary>
        /// All state is in memory and StartAsync starts nothing, so there is nothing to release.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds both catalogues. Descriptors whose effect takes settings get their default
        /// parameter list from the implementing class's static Parameters(), and the rest keep
        /// whatever Effect supplies by default. The Id strings are what the settings store and what
        /// StartAsync matches on, so renaming an Id stops saved selections that used it from being
        /// restored.
        /// </summary>
        private void LoadEffects()
        {
            var none = new Effect { Id = "None", Name = "None", Description = "No effect." };
            var background = new Effect { Id = "BackgroundMask", Name = "Background", Description = "Removes the background and you can set a image or a video." };
            background.Parameters = BackgroundEffect.Parameters().ToList();
            var beautify = new Effect { Id = "beautify", Name = "Beautify", Description = "Make you look better with soft skin." };
            beautify.Parameters = BeautifyEffect.Parameters().ToList();
            var greenScreen = new Effect { Id = "greenScreen", Name = "GreenScreen", Description = "A green screen image composer." };
            greenScreen.Parameters = GreenScreen.Parameters().ToList();
            var overlay = new Effect { Id = "overlay", Name = "ScreenOverlay", Description = "Sepia photo as tone mapping effect." };
            overlay.Parameters = ScreenOverlay.Parameters().ToList();
            var crt = new Effect { Id = "CRT", Name = "CRT Screen", Description = "Simulates the effect of an old CRT screen" };
            var sepiaEffect = new Effect { Id = "sepia", Name = "Sepia", Description = "Adds a sepia tone filter to warm up the image, making it look like an old photograph." };
            var nashvilleEffect = new Effect { Id = "nashville", Name = "Nashville", Description = "Warms the temperature, lowers contrast, and increases exposure to give a light pink tint – making it feel nostalgic. " };
            var back77Effect = new Effect { Id = "BackTo1977", Name = "1977", Description = "The increased exposure with a red tint gives the image a rosy, brighter, faded look. " };
            var valenciaEffect = new Effect { Id = "valencia", Name = "Valencia", Description = "Fades the image by increasing the exposure and warming up the colors to give it an antique feel." };
            var waldenEffect = new Effect { Id = "walden", Name = "Walden", Description = "Increases the exposure and adds a yellow tint to the image." };
            var lomoEffect = new Effect { Id = "lomo", Name = "Lomo", Description = "Enriches color and adds strong shadows through the us e of saturation and warming up the temperature." };
            var kelvinEffect = new Effect { Id = "kelvin", Name = "Kelvin", Description = "Increases the saturation and the temperature to give the image a radiant glow." };
            var xproEffect = new Effect { Id = "xpro", Name = "XPro", Description = "Increases color vibrancy with a golden tint, high contrast and slight vignette added to the edges." };
            var hudsonEffect = new Effect { Id = "hudson", Name = "Hudson", Description = "Creates an icy illusion with heightened shadows, a cool tint and a dodged center." };
            var sierraEffect = new Effect { Id = "sierra", Name = "Sierra", Description = "Gives the image a faded and softer look." };
            var amaroEffect = new Effect { Id = "amaro", Name = "Amaro", Description = "Adds light to the image, with the focus on the center." };
            var riseEffect = new Effect { Id = "rise", Name = "Rise", Description = "Adds a glow to the image, with a softer lightning on the subject." };
            var inkwellEffect = new Effect { Id = "inkwell", Name = "Inkwell", Description = "Transform your image to black and white." };
            var hefeEffect = new Effect { Id = "hefe", Name = "Hefe", Description = "Increases the contrast and saturation of the image." };
            var brannanEffect = new Effect { Id = "brannan", Name = "Brannan", Description = "Increases contrast and exposure, at the same time that adds a metallic tint." };
            var mirror = new Effect { Id = "mirror", Name = "Mirror", Description = "Put a mirror in the middle of the screen." };
            var magnify = new Effect { Id = "magnify", Name = "Magnify", Description = "Adds a magnifying glass effect to your image by using a convex distortion." };
            var negative = new Effect { Id = "negative", Name = "Negative", Description = "Reverses the colors of the image." };
            var pixelate = new Effect { Id = "pixelate", Name = "Pixelate", Description = "It pixelates the entire screen." };
            var thermal = new Effect { Id = "thermal", Name = "Thermal", Description = "Adds a thermography effect to your screen to make it look like it’s been taken by an infrared camera." };
            var toon = new Effect { Id = "cartoon", Name = "Cartoon", Description = "Turn your image into a funny picture with this cartoon effect." };
            var edge = new Effect { Id = "edge", Name = "Edge", Description = "Detects the edges of everything in your image, giving it a funky look." };
            var c64Effect = new Effect { Id = "c64", Name = "Retro Videogame", Description = "Makes your image look straight out of an old videogame by converting it to a C64 color palette." };
            var gameBoyEffect = new Effect { Id = "gameBoy", Name = "GameBoy", Description = "Original Game boy" };
            var nightVisionEffect = new Effect { Id = "nightVision", Name = "Night Vision", Description = "Night vision" };

            // Indexer assignment, unlike Add, replaces the type for a key that compares equal to
            // an existing one instead of throwing.
            videoEffects[none] = null;
            videoEffects[background] = typeof(BackgroundEffect);
            videoEffects[overlay] = typeof(ScreenOverlay);
            videoEffects[beautify] = typeof(BeautifyEffect);
            videoEffects[greenScreen] = typeof(GreenScreen);
            videoEffects[crt] = typeof(CRTEffect);
            videoEffects[sepiaEffect] = typeof(SepiaEffect);
            videoEffects[nashvilleEffect] = typeof(NashvilleEffect);
            videoEffects[back77Effect] = typeof(BackTo1977Effect);
            videoEffects[valenciaEffect] = typeof(ValenciaEffect);
            videoEffects[waldenEffect] = typeof(WaldenEffect);
            videoEffects[lomoEffect] = typeof(LomoEffect);
            videoEffects[kelvinEffect] = typeof(KelvinEffect);
            videoEffects[xproEffect] = typeof(XProEffect);
            videoEffects[hudsonEffect] = typeof(HudsonEffect);
            videoEffects[sierraEffect] = typeof(SierraEffect);
            videoEffects[amaroEffect] = typeof(AmaroEffect);
            videoEffects[riseEffect] = typeof(RiseEffect);
            videoEffects[inkwellEffect] = typeof(InkwellEffect);
            videoEffects[hefeEffect] = typeof(HefeEffect);
            videoEffects[brannanEffect] = typeof(BrannanEffect);
            videoEffects[mirror] = typeof(MirrorEffect);
            videoEffects[magnify] = typeof(MagnifyEffect);
            videoEffects[negative] = typeof(NegativeEffect);
            videoEffects[pixelate] = typeof(PixelateEffect);
            videoEffects[thermal] = typeof(ThermalEffect);
            videoEffects[toon] = typeof(ToonEffect);
            videoEffects[edge] = typeof(EdgeEffect);
            videoEffects[c64Effect] = typeof(C64Effect);
            videoEffects[gameBoyEffect] = typeof(GameBoyEffect);
            videoEffects[nightVisionEffect] = typeof(NightVisionEffect);

            // This is a separate descriptor object from the video "None", even though both use the
            // Id "None", so restoring parameters onto one leaves the other untouched.
            var noneAudio = new Effect { Id = "None", Name = "None", Description = "No effect." };
            var flanger = new Effect { Id = "flanger", Name = "Flanger", Description = "Mixes two identical signals together, one of them delayed by a small and gradually changing period." };
            flanger.Parameters = FlangerAudioEffect.Parameters().ToList();
            var delay = new Effect { Id = "delay", Name = "Delay", Description = "Adds an echo effect to the current audio." };
            delay.Parameters = DelayAudioEffect.Parameters().ToList();
            var robot = new Effect { Id = "robot", Name = "Robot", Description = "Modulates your voice to sound like a robot." };
            robot.Parameters = RobotAudioEffect.Parameters().ToList();
            var distort = new Effect { Id = "distort", Name = "Distort", Description = "Adds a distortion effect to your voice." };
            distort.Parameters = DistortAudioEffect.Parameters().ToList();
            var pitchShift = new Effect { Id = "pitchShift", Name = "Pitch Shift", Description = "You can adjust the pitch of the audio up or down." };
            pitchShift.Parameters = PitchShiftAudioEffect.Parameters().ToList();
            var reverb = new Effect { Id = "reverb", Name = "Reverb", Description = "Adds a reverb effect, making it sound like you are in an empty room." };
            reverb.Parameters = ReverbAudioEffect.Parameters().ToList();
            var highLowFilter = new Effect { Id = "hlpass", Name = "High/Low denoiser", Description = "Reduces constant background noise like air, fan, interferences, or sounds produced by electrical devices.", Parameters = HLPassAudioEffect.Parameters().ToList() };
            var wienerFilter = new Effect { Id = "wiener", Name = "Ambient denoiser", Description = "Reduces ambient noise like people chatting or distant music.", Parameters = WienerAudioEffect.Parameters().ToList() };
            var dtln = new Effect { Id = "dtln", Name = "Noise Reduction", Description = "AI that reduces as much as possible sounds not produced by the speaker." };
            dtln.Parameters = DTLNDenoiserEffect.Parameters().ToList();

            // Only the descriptors registered here are offered by GetAudioEffects, matched when
            // StartAsync restores a saved selection, or instantiated by CreateAudioEffect.
            audioEffects[noneAudio] = null;
            audioEffects[dtln] = typeof(DTLNDenoiserEffect);
            audioEffects[flanger] = typeof(FlangerAudioEffect);
            audioEffects[delay] = typeof(DelayAudioEffect);
            audioEffects[robot] = typeof(RobotAudioEffect);
            audioEffects[distort] = typeof(DistortAudioEffect);
            audioEffects[pitchShift] = typeof(PitchShiftAudioEffect);
            audioEffects[reverb] = typeof(ReverbAudioEffect);
        }
    }
}
