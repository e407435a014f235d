/*
 * Holds one node of a tree in the AD browser. Its display values are set once when it is created,
 * and Children and Parent link it into the tree. Only IsExpanded and IsSelected raise
 * PropertyChanged, so a bound tree view can follow expansion and selection.
 */
using ValsaNex.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WpfPanel = System.Windows.Controls.Panel;
using WpfTextBox = System.Windows.Controls.TextBox;
using JsonNode = System.Text.Json.Nodes.JsonNode;
using JsonArray = System.Text.Json.Nodes.JsonArray;
using JsonObject = System.Text.Json.Nodes.JsonObject;

namespace ValsaNex.Features.Analysis;

/// <summary>Ein Knoten im AD-Browser.</summary>
public sealed class AdNodeVm : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    public string Id { get; init; }
    public string Text { get; init; }
    public string Suffix { get; init; }
    public System.Windows.Media.Brush Color { get; init; }
    public System.Windows.FontWeight Weight { get; init; }
    public string Kind { get; init; }
    /// <summary>Objektart des Eintrags.</summary>
    public string Type { get; init; }
    /// <summary>
    /// Computed on every read by AdPage.GlyphFor and never announced through PropertyChanged.
    /// </summary>
    public string Glyph => AdPage.GlyphFor(this);
    /// <summary>
    /// A plain List, so adding or removing children sends no change notice to bindings.
    /// </summary>
    public List<AdNodeVm> Children { get; } = new();
    public AdNodeVm? Parent { get; set; }
    private bool _exp, _sel;
    /// <summary>
    /// The event fires only when the value actually changes, which keeps a two-way binding from
    /// raising it again for the same value.
    /// </summary>
    public bool IsExpanded { get => _exp; set { if (_exp != value) { _exp = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsExpanded))); } } }
    public bool IsSelected { get => _sel; set { if (_sel != value) { _sel = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected))); } } }
}
