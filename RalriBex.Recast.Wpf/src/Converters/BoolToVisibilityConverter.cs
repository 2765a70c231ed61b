using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace RalriBex.Recast.Wpf.Converters
{
    /// <summary>
    /// Converter from <see cref="bool"/> to <see cref="Visibility"/>.
    /// </summary>
    public class BoolToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Gets or sets a value indicating whether to invert.
        /// </summary>
        public bool Invert { get; set; }

        /// <inheritdoc/>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value that is not a bool, including null, is returned unchanged.
            if (value is bool b)
            {
                // Invert flips the flag before mapping, so with Invert set, true collapses the
                // element.
                b = Invert ? !b : b;
                // False maps to Collapsed, not Hidden, so the element gives up its layout space.
                return b ? Visibility.Visible : Visibility.Collapsed;
            }

            return value;
        }

        /// <inheritdoc/>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only: a two-way binding through this converter throws.
            throw new NotSupportedException();
        }
    }
}
