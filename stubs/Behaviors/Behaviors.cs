// Stand-in for Microsoft.Xaml.Behaviors (not served): a behavior attaches to one element, and
// XAML attaches behaviors through the Interaction.Behaviors collection.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    public abstract class Behavior : DependencyObject
    {
        public DependencyObject AssociatedObject { get; private set; }

        /// <summary>
        /// Unlike the library's Behavior, which throws when already attached to another object,
        /// this stub just replaces AssociatedObject.
        /// </summary>
        public void Attach(DependencyObject dependencyObject)
        {
            this.AssociatedObject = dependencyObject;
            this.OnAttachedCore();
        }

        public void Detach()
        {
            this.OnDetachingCore();
            this.AssociatedObject = null;
        }

        internal abstract void OnAttachedCore();

        internal abstract void OnDetachingCore();
    }

    public abstract class Behavior<T> : Behavior
        where T : DependencyObject
    {
        protected new T AssociatedObject => (T)base.AssociatedObject;

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }

        internal override void OnAttachedCore() => this.OnAttached();

        internal override void OnDetachingCore() => this.OnDetaching();
    }

    public sealed class BehaviorCollection : ObservableCollection<Behavior>
    {
        internal DependencyObject Owner { get; set; }

        /// <summary>
        /// Clear raises Reset without OldItems, so nothing is detached here; the library's
        /// collection detaches all items on reset.
        /// </summary>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (this.Owner != null)
            {
                foreach (Behavior behavior in e.OldItems ?? new Behavior[0])
                {
                    behavior.Detach();
                }

                foreach (Behavior behavior in e.NewItems ?? new Behavior[0])
                {
                    behavior.Attach(this.Owner);
                }
            }

            base.OnCollectionChanged(e);
        }
    }

    public static class Interaction
    {
        public static readonly DependencyProperty BehaviorsProperty =
            DependencyProperty.RegisterAttached("ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction), new PropertyMetadata(null));

        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            var behaviors = (BehaviorCollection)obj.GetValue(BehaviorsProperty);
            if (behaviors == null)
            {
                behaviors = new BehaviorCollection { Owner = obj };
                obj.SetValue(BehaviorsProperty, behaviors);
            }

            return behaviors;
        }
    }
}
