// Stand-in for Microsoft.Xaml.Behaviors.Wpf (not served by the package registry here): only what
// this project uses, a behaviour base that an element can be attached to and detached from.
using System;
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>
    /// Base of a behaviour for elements of type <typeparamref name="T"/>: Attach stores the element
    /// and calls OnAttached; Detach calls OnDetaching and forgets it.
    /// </summary>
    public abstract class Behavior<T> : DependencyObject where T : DependencyObject
    {
        /// <summary>The element the behaviour is attached to, or null.</summary>
        protected T AssociatedObject { get; private set; }

        public void Attach(DependencyObject dependencyObject)
        {
            if (dependencyObject is not T associatedObject)
                throw new InvalidOperationException($"A {GetType().Name} can only be attached to a {typeof(T).Name}.");

            AssociatedObject = associatedObject;
            OnAttached();
        }

        public void Detach()
        {
            if (AssociatedObject == null) return;

            OnDetaching();
            AssociatedObject = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }
    }
}
