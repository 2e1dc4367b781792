/*
 * Decides whether a form can be accepted by searching the element's logical and visual subtrees
 * for a binding validation error, stopping at the first one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Utilities
{
    public static class WpfValidation
    {
        /// <summary>False when the element or any element under it has a binding validation error.</summary>
        public static bool IsValid(DependencyObject element)
        {
            if (Validation.GetHasError(element)) return false;
            // Logical children reach content the visual tree may not show, and visual children
            // reach template parts missing from the logical tree.
            foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>())
            {
                if (!IsValid(child)) return false;
            }
            // Only Visual elements are passed to VisualTreeHelper, which would throw for content
            // elements.
            if (element is Visual)
            {
                int count = VisualTreeHelper.GetChildrenCount(element);
                for (int i = 0; i < count; i++)
                {
                    if (!IsValid(VisualTreeHelper.GetChild(element, i))) return false;
                }
            }
            return true;
        }
    }
}
