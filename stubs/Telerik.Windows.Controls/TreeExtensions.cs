// Stand-in for Telerik UI for WPF (not served by the package registry here): the element-tree
// helpers this project calls, searching the visual tree (and the logical tree where an element
// has no visual parent).
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Telerik.Windows.Controls
{
    public static class ChildrenOfTypeExtensions
    {
        /// <summary>Every visual descendant of type <typeparamref name="T"/>, depth first.</summary>
        public static IEnumerable<T> ChildrenOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            if (element is not (Visual or Visual3D)) yield break;

            for (var index = 0; index < VisualTreeHelper.GetChildrenCount(element); index++)
            {
                var child = VisualTreeHelper.GetChild(element, index);
                if (child is T match) yield return match;

                foreach (var descendant in child.ChildrenOfType<T>()) yield return descendant;
            }
        }

        /// <summary>The first visual descendant of type <typeparamref name="T"/>, or null.</summary>
        public static T FindChildByType<T>(this DependencyObject element) where T : DependencyObject
        {
            return element.ChildrenOfType<T>().FirstOrDefault();
        }
    }

    public static class ParentOfTypeExtensions
    {
        /// <summary>The nearest ancestor of type <typeparamref name="T"/>, or null.</summary>
        public static T ParentOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            var parent = GetParent(element);
            while (parent != null)
            {
                if (parent is T match) return match;

                parent = GetParent(parent);
            }

            return null;
        }

        private static DependencyObject GetParent(DependencyObject element)
        {
            if (element == null) return null;

            var parent = element is Visual or Visual3D ? VisualTreeHelper.GetParent(element) : null;

            return parent ?? LogicalTreeHelper.GetParent(element);
        }
    }
}
