using System.Windows;
using System.Windows.Media;

namespace ValsaNex.Core;

/// <summary>
/// Schärfere Schrift in allen Fenstern: Display-Formatierung und ClearType statt der weichen
/// Standarddarstellung. Einmal beim Start, bevor das erste Fenster entsteht.
/// </summary>
public static class TextQuality
{
    public static void Register()
    {
        // Inherits: every element in a window picks the modes up without its own setting.
        TextOptions.TextFormattingModeProperty.OverrideMetadata(typeof(Window), new FrameworkPropertyMetadata(TextFormattingMode.Display,
            FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));
        TextOptions.TextRenderingModeProperty.OverrideMetadata(typeof(Window), new FrameworkPropertyMetadata(TextRenderingMode.ClearType,
            FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));
    }
}
