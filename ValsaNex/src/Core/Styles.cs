/*
 * Builds uniform controls: a button with translated text, fixed padding and minimum width, and a
 * navigation-list look that removes the list's own background, borders it with the theme's divider
 * brush and gives every entry padding, spacing and a hand cursor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ValsaNex.Core;

/// <summary>Einheitliche Schaltflächen.</summary>
public static class Styles
{
    /// <summary>Schaltfläche mit übersetztem Text.</summary>
    public static Button Button(string text) => new()
    {
        Content = Lang.T(text), Padding = new Thickness(12, 4, 12, 4), MinWidth = 80,
    };
}

/// <summary>Gestaltung von Listen im Fluent-Design.</summary>
public static class UiTheme
{
    /// <summary>Navigationsliste: ohne eigene Fläche, Einträge mit Abstand und runder Markierung.</summary>
    public static void StyleList(ListBox list)
    {
        list.Background = Brushes.Transparent;
        list.BorderBrush = Theme.Line;
        // Without horizontal scrolling, items are held to the list's width instead of widening it.
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        // Assigning a new style replaces whatever container style the list had.
        list.ItemContainerStyle = new Style(typeof(ListBoxItem))
        {
            Setters =
            {
                new Setter(Control.PaddingProperty, new Thickness(8, 5, 8, 5)),
                new Setter(FrameworkElement.MarginProperty, new Thickness(0, 1, 0, 1)),
                new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand),
            },
        };
    }
}
