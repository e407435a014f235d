using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ValsaNex.Core;

/// <summary>Grauer Platzhaltertext über einem leeren Eingabefeld; Klicks gehen durch an das Feld.</summary>
public sealed class PlaceholderAdorner : Adorner
{
    private readonly string _text;

    public PlaceholderAdorner(UIElement box, string text) : base(box)
    {
        _text = text;
        IsHitTestVisible = false;
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (AdornedElement is not Control c) return;
        // Text starts where the box's own text starts: border, padding and the caret gap.
        double x = c.BorderThickness.Left + c.Padding.Left + 2, y = c.BorderThickness.Top + c.Padding.Top + 1;
        var ft = new FormattedText(_text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(c.FontFamily, FontStyles.Italic, FontWeights.Normal, FontStretches.Normal),
            c.FontSize, Theme.ForeMuted, VisualTreeHelper.GetDpi(this).PixelsPerDip)
        {
            MaxTextWidth = Math.Max(1, c.ActualWidth - x - c.Padding.Right - c.BorderThickness.Right),
            MaxTextHeight = Math.Max(1, c.ActualHeight - y),
            Trimming = TextTrimming.CharacterEllipsis,
        };
        dc.DrawText(ft, new Point(x, y));
    }
}
