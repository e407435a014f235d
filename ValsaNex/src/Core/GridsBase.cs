using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ValsaNex.Core;

/// <summary>Baumsuche und kleine Bausteine, die Grids und die Seiten teilen.</summary>
public static partial class Grids
{
    /// <summary>Nächstes Element vom Typ T ab <paramref name="d"/> (einschließlich) aufwärts, sonst null.</summary>
    public static T? FindParent<T>(DependencyObject? d) where T : DependencyObject
    {
        // Text runs and other content elements have no visual parent, so the logical tree takes over.
        for (; d != null; d = d is Visual ? VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            if (d is T t) return t;
        return null;
    }

    /// <summary>Erstes Element vom Typ T unterhalb von <paramref name="d"/> (Tiefensuche), sonst null.</summary>
    public static T? FindChild<T>(DependencyObject d) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
        {
            var c = VisualTreeHelper.GetChild(d, i);
            if (c is T t) return t;
            if (FindChild<T>(c) is { } found) return found;
        }
        return null;
    }

    /// <summary>Schaltfläche mit Text und Klick-Handler.</summary>
    public static Button Button(string text, RoutedEventHandler click)
    {
        var b = Styles.Button(text);
        b.Click += click;
        return b;
    }
}

/// <summary>Vorlagen für Eingabefelder im Stil der Tabellen.</summary>
public static class GridsBase
{
    /// <summary>TextBox-Vorlage mit abgerundetem Rahmen; Hintergrund und Rahmen kommen vom Feld.</summary>
    public static ControlTemplate RoundTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        // TextBoxBase puts its text into the element named PART_ContentHost.
        var host = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
        host.SetValue(UIElement.FocusableProperty, false);
        border.AppendChild(host);
        return new ControlTemplate(typeof(TextBoxBase)) { VisualTree = border };
    }
}
