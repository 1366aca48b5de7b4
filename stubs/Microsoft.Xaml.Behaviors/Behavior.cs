// Stand-in for Microsoft.Xaml.Behaviors.Wpf (not served by the package registry here): only what
// this project uses, the base of a behaviour with the members its behaviours override and read.
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>
    /// Base of a behaviour for elements of type <typeparamref name="T"/>. Nothing in this project
    /// attaches one, so the stand-in never sets AssociatedObject nor calls OnAttached or OnDetaching.
    /// </summary>
    public abstract class Behavior<T> : DependencyObject where T : DependencyObject
    {
        /// <summary>The element the behaviour is attached to, or null.</summary>
        protected T AssociatedObject { get; }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }
    }
}
