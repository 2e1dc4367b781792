using System.Windows;
using System.Windows.Media;

namespace Utilities
{
    /// <summary>Searches of the WPF visual and logical trees.</summary>
    public static class WpfElements
    {
        /// <summary>The first element of type T under <paramref name="root"/>, breadth first, or null.</summary>
        public static T? FindFirstDescendant<T>(DependencyObject root) where T : DependencyObject
        {
            var queue = new Queue<DependencyObject>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                int count = VisualTreeHelper.GetChildrenCount(current);
                for (int i = 0; i < count; i++)
                {
                    var child = VisualTreeHelper.GetChild(current, i);
                    // Children are tested as they are enqueued, so a match one level down wins
                    // over any deeper one. The root itself is never returned.
                    if (child is T found) return found;
                    queue.Enqueue(child);
                }
            }
            return null;
        }

        /// <summary>The nearest ancestor of type T, following logical parents and, where there is none, visual ones.</summary>
        public static T? FindLogicalAncestorOfType<T>(DependencyObject element) where T : DependencyObject
        {
            // The search starts at the parent, so the element itself is never returned.
            var current = Parent(element);
            while (current != null)
            {
                if (current is T found) return found;
                current = Parent(current);
            }
            return null;
        }

        /// <summary>Every descendant of type T in the visual tree, depth first.</summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject root) where T : DependencyObject
        {
            // A null root gives an empty sequence.
            if (root == null) yield break;
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                // A match's own subtree is still searched, so nested matches all appear, parent
                // first.
                if (child is T found) yield return found;
                foreach (var descendant in FindVisualChildren<T>(child))
                    yield return descendant;
            }
        }

        private static DependencyObject? Parent(DependencyObject element)
        {
            // The logical parent comes first. Parts with none, such as template parts, use the
            // visual parent. Content elements that are not visuals use their Parent.
            var parent = LogicalTreeHelper.GetParent(element);
            if (parent != null) return parent;
            return element is Visual || element is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(element)
                : (element as FrameworkContentElement)?.Parent;
        }
    }
}
