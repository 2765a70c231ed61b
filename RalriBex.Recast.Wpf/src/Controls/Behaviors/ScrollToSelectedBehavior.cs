/*
 * Keeps a ListBox's selected item in view by calling ScrollIntoView on SelectedItem both when the
 * list finishes loading and on every selection change. The Loaded call also covers a selection
 * made before the list was shown. OnDetaching removes both handlers before calling base, while
 * AssociatedObject is still set.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Xaml.Behaviors;

namespace RalriBex.Recast.Wpf.Controls.Behaviors
{
    /// <summary>
    /// A behavior to scroll to selected item.
    /// </summary>
    public class ScrollToSelectedBehavior : Behavior<ListBox>
    {
        /// <inheritdoc/>
        protected override void OnAttached()
        {
            base.OnAttached();
            this.AssociatedObject.SelectionChanged += this.AssociatedObject_SelectionChanged;
            this.AssociatedObject.Loaded += this.AssociatedObject_Loaded;
        }

        private void AssociatedObject_Loaded(object sender, RoutedEventArgs e)
        {
            this.AssociatedObject.ScrollIntoView(this.AssociatedObject.SelectedItem);
        }

        private void AssociatedObject_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.AssociatedObject.ScrollIntoView(this.AssociatedObject.SelectedItem);
        }

        /// <inheritdoc/>
        protected override void OnDetaching()
        {
            this.AssociatedObject.Loaded -= this.AssociatedObject_Loaded;
            this.AssociatedObject.SelectionChanged -= this.AssociatedObject_SelectionChanged;
            base.OnDetaching();
        }
    }
}
