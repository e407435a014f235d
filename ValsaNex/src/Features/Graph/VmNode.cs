/*
 * Holds one node of a WPF tree, with its text, brush, font weight and expand and select flags, and
 * nests further nodes under it.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace ValsaNex.Features.Graph
{
    public sealed class VmNode
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public string? Suffix { get; set; }
        public Brush Color { get; set; }
        public FontWeight Weight { get; set; }

        public bool IsExpanded { get; set; } = false;
        public bool IsSelected { get; set; } = false;

        public string Kind { get; set; }
        public string? Platform { get; set; }

        /// <summary>
        /// Created empty and get-only, so it is never null; adding or removing children raises
        /// collection-change notifications.
        /// </summary>
        public ObservableCollection<VmNode> Children { get; } = new();
    }
}
