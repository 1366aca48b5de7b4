using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Common.Helpers
{
    /// <summary>
    /// Searches of the visual tree. The parent searches start at the element's parent, so an
    /// element is never its own parent; all return null when nothing matches.
    /// </summary>
    public static class VisualTreeHelpers
    {
        /// <summary>
        /// The first descendant of type T, depth first, whose Tag equals the given tag.
        /// </summary>
        public static T FindChildByTag<T>(this DependencyObject parent, string tag) where T : FrameworkElement
        {
            if (parent == null)
            {
                return null;
            }

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T element && Equals(element.Tag, tag))
                {
                    return element;
                }

                var found = FindChildByTag<T>(child, tag);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// The first descendant of type T, depth first, with the given name.
        /// </summary>
        public static T FindChildByName<T>(this DependencyObject parent, string name) where T : FrameworkElement
        {
            if (parent == null)
            {
                return null;
            }

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T element && element.Name == name)
                {
                    return element;
                }

                var found = FindChildByName<T>(child, name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        public static T FindParentByName<T>(this DependencyObject child, string name) where T : FrameworkElement
        {
            for (var parent = GetParent(child); parent != null; parent = GetParent(parent))
            {
                if (parent is T element && element.Name == name)
                {
                    return element;
                }
            }

            return null;
        }

        public static T FindParentByType<T>(this DependencyObject child) where T : DependencyObject
        {
            for (var parent = GetParent(child); parent != null; parent = GetParent(parent))
            {
                if (parent is T element)
                {
                    return element;
                }
            }

            return null;
        }

        /// <summary>
        /// Content elements such as a Run are not in the visual tree, so they go up the logical one.
        /// </summary>
        private static DependencyObject GetParent(DependencyObject child)
        {
            if (child == null)
            {
                return null;
            }

            return child is Visual || child is Visual3D ? VisualTreeHelper.GetParent(child) : LogicalTreeHelper.GetParent(child);
        }
    }
}
