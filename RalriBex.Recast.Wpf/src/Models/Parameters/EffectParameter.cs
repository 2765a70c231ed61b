using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RalriBex.Recast.Wpf.Models.Parameters
{
    /// <summary>
    /// A parameter with a value and a default: a change of value raises PropertyChanged("Value")
    /// and re-evaluates ResetValue.
    /// </summary>
    public abstract class EffectParameter<T> : NotifyPropertyObject, IEffectParameter
    {
        private T value;

        protected EffectParameter()
        {
            this.ResetValue = new RelayCommand(() => this.Value = this.Default, () => !EqualityComparer<T>.Default.Equals(this.Value, this.Default));
        }

        public string Name { get; set; }

        public T Default { get; set; }

        public T Value
        {
            get => this.value;
            set
            {
                if (this.SetProperty(ref this.value, value))
                {
                    this.ResetValue.OnCanExecuteChanged();
                }
            }
        }

        [JsonIgnore]
        public RelayCommand ResetValue { get; }
    }

    public class IntEffectParameter : EffectParameter<int>
    {
        public int MinValue { get; set; }

        public int MaxValue { get; set; }

        public int Step { get; set; } = 1;
    }

    public class DoubleEffectParameter : EffectParameter<double>
    {
        public double MinValue { get; set; }

        public double MaxValue { get; set; }

        public double Step { get; set; } = 0.01;
    }

    public class BoolEffectParameter : EffectParameter<bool>
    {
    }

    public class FileEffectParameter : EffectParameter<string>
    {
        /// <summary>Gets or sets the file dialog filter, e.g. "Images (*.png)|*.png".</summary>
        public string AllowedExtensions { get; set; }

        /// <summary>Gets or sets the folder the file dialog starts in.</summary>
        public string DefaultFolder { get; set; }
    }
}
