/*
 * Supplies fixed sample data for the designer: three placeholder devices of each kind, a few
 * effects with varied parameter sets, and first-item selections. Every service passed to the base
 * is null, so the base's null checks keep the Selected setters from reaching settings or effects.
 * This constructor fills the properties directly instead of calling Initialize.
 */
namespace RalriBex.Recast.Wpf.ViewModels
{
    using RalriBex.Recast.Wpf.Models;
    using RalriBex.Recast.Wpf.Models.Parameters;
    using System.Collections.Generic;
    using System.Linq;

    public class DesignMainViewModel : MainViewModel
    {
        public DesignMainViewModel()
        : base(null, null, null, null, null, null)
        {
            this.AudioInputDevices = new Dictionary<string, string> { { "0", "First audio input device" }, { "1", "Second audio input device" }, { "2", "Third audio input device" } };
            this.VideoInputDevices = new Dictionary<string, string> { { "0", "First video input device" }, { "1", "Second video input device" }, { "2", "Third video input device" } };
            this.AudioEffects = new Effect[] { new Effect { Name = "Effect 1", Description = "Audio effect one long description.", Parameters = this.CreateDesignParameters(0) }, new Effect { Name = "Effect 2", Description = "Audio effect two long description.", Parameters = this.CreateDesignParameters(1) } };
            this.VideoEffects = new Effect[] { new Effect { Name = "Effect 1", Description = "Video effect one long description.", Parameters = this.CreateDesignParameters(0) }, new Effect { Name = "Effect 2", Description = "Video effect two long description.", Parameters = this.CreateDesignParameters(4) }, new Effect { Name = "Effect 3", Description = "Video effect three long description.", Parameters = this.CreateDesignParameters(2) } };
            this.SelectedAudioInput = this.AudioInputDevices.First();
            this.SelectedVideoInput = this.VideoInputDevices.First();
            // Assigning through the setters raises change notifications; with effectsService null,
            // they skip pushing the chain and saving.
            this.SelectedAudioEffect = this.AudioEffects[0];
            this.SelectedVideoEffect = this.VideoEffects[0];
        }

        /// <summary>
        /// Builds a cumulative list: 0 yields none, 1 adds File, 2 adds Int, 3 adds Double, and 4
        /// or more gives all four. The video effects use 0, 4 and 2, giving an empty list, the full
        /// list, and File plus Int.
        /// </summary>
        private IList<IEffectParameter> CreateDesignParameters(int count)
        {
            var parameters = new List<IEffectParameter>();

            if (count > 0)
            {
                parameters.Add(new FileEffectParameter { Name = "File", Default = null, Value = null });
            }

            if (count > 1)
            {
                parameters.Add(new IntEffectParameter { Name = "IntValue", Default = 1, Value = 2, MinValue = 0, MaxValue = 5 });
            }

            if (count > 2)
            {
                parameters.Add(new DoubleEffectParameter { Name = "DoubleValue", Default = 0.3d, Value = 0.5d, MinValue = -1, MaxValue = 1 });
            }

            if (count > 3)
            {
                parameters.Add(new BoolEffectParameter { Name = "BoolValue", Default = false, Value = true });
            }

            return parameters;
        }
    }
}
