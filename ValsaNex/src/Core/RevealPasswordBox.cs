/*
 * Overlays a PasswordBox, a hidden TextBox and a toggle button in one grid cell so that the
 * password can be shown as plain text and hidden again. Checking the button copies the password
 * into the TextBox and swaps which box is visible. Unchecking it, or the control becoming
 * invisible, copies the text back and empties the TextBox. The _sync flag marks these internal
 * copies so they neither echo between the boxes nor raise PasswordChanged twice. Both boxes get
 * extra right padding so that text never runs under the button.
 */
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace ValsaNex.Core;

/// <summary>
/// PasswordBox mit eingebautem Anzeigeknopf (Auge) an der rechten Feldkante, der das Kennwort sichtbar macht bzw. wieder verbirgt.
/// </summary>
public class RevealPasswordBox : UserControl
{
    private readonly PasswordBox _pb;
    private readonly TextBox _tb;
    private readonly ToggleButton _eye;
    private readonly TextBlock _glyph;

    /// <summary>
    /// Also used in SetInnerPadding: a right padding of 2 becomes 2 + 30 + 3 = 35.
    /// </summary>
    private const double EyeWidth = 30;
    private const double EyeInset = 3;

    /// <summary>
    /// Parsed once and shared by all instances; it gives a transparent button with light grey tints
    /// on hover and press.
    /// </summary>
    private static readonly ControlTemplate EyeTemplate = (ControlTemplate)XamlReader.Parse(
        "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
        "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ToggleButton'>" +
        "<Border x:Name='Bd' Background='Transparent' CornerRadius='3'>" +
        "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>" +
        "<ControlTemplate.Triggers>" +
        "<Trigger Property='IsMouseOver' Value='True'>" +
        "<Setter TargetName='Bd' Property='Background' Value='#1F808080'/></Trigger>" +
        "<Trigger Property='IsPressed' Value='True'>" +
        "<Setter TargetName='Bd' Property='Background' Value='#33808080'/></Trigger>" +
        "</ControlTemplate.Triggers></ControlTemplate>");

    public event RoutedEventHandler PasswordChanged;

    public RevealPasswordBox()
    {
        _pb = new PasswordBox { VerticalContentAlignment = VerticalAlignment.Center };
        _tb = new TextBox { Visibility = Visibility.Collapsed, VerticalContentAlignment = VerticalAlignment.Center };
        // Not focusable and no tab stop, so clicking it leaves keyboard focus in the field and
        // tabbing skips it.
        _eye = new ToggleButton
        {
            Template = EyeTemplate,
            Width = EyeWidth,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Stretch,
            Focusable = false,
            IsTabStop = false,
            Cursor = Cursors.Arrow,
            ToolTip = Lang.T("Kennwort anzeigen"),
            Margin = new Thickness(0, EyeInset, EyeInset, EyeInset),
        };
        _glyph = new TextBlock { Text = "\uE890", FontSize = 14, Opacity = 0.75, VerticalAlignment = VerticalAlignment.Center };
        _glyph.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        _eye.Content = _glyph;
        Grid wrap = new();
        wrap.Children.Add(_pb);
        wrap.Children.Add(_tb);
        // Added last so it is drawn above both boxes.
        wrap.Children.Add(_eye);
        Content = wrap;
        IsTabStop = false;
        // Eigene Vorlage: nur den gesetzten Inhalt anzeigen.
        Template = new ControlTemplate(typeof(RevealPasswordBox)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) };

        Loaded += (_, _) =>
        {
            // If no Padding was set on the control, the PasswordBox's own padding becomes the base
            // for the widened padding.
            if (!_padSet) SetInnerPadding(_pb.Padding);
        };

        _pb.PasswordChanged += (_, e) =>
        {
            if (!_sync) PasswordChanged?.Invoke(this, e);
        };
        _tb.TextChanged += (_, _) =>
        {
            // Only typing in the visible TextBox is copied back; copies made by the control itself
            // are skipped.
            if (!(_eye.IsChecked ?? false) || _sync) return;
            _sync = true;
            _pb.Password = _tb.Text;
            _sync = false;
            PasswordChanged?.Invoke(this, new RoutedEventArgs());
        };
        _eye.Checked += (_, _) =>
        {
            // Guarded so that the TextChanged handler does not write the same value back into the
            // PasswordBox.
            _sync = true;
            _tb.Text = _pb.Password;
            _sync = false;
            _tb.Visibility = Visibility.Visible;
            _pb.Visibility = Visibility.Collapsed;
            _glyph.Text = "\uED1A";
            _eye.ToolTip = Lang.T("Kennwort verbergen");
            _tb.Focus();
            _tb.CaretIndex = _tb.Text.Length;
        };
        _eye.Unchecked += (_, _) => Hide();
        // Hiding whenever the control becomes invisible means it never reappears with the password
        // revealed.
        IsVisibleChanged += (_, _) => { if (!IsVisible) Hide(); };
    }

    private bool _padSet;

    private void SetInnerPadding(Thickness p)
    {
        _padSet = true;
        Thickness inner = new(p.Left, p.Top, p.Right + EyeWidth + EyeInset, p.Bottom);
        _pb.Padding = inner;
        _tb.Padding = inner;
    }

    /// <summary>
    /// True while the control itself copies text between the two boxes.
    /// </summary>
    private bool _sync;

    private void Hide()
    {
        if (_tb.Visibility == Visibility.Visible) { _sync = true; _pb.Password = _tb.Text; _sync = false; }
        // The plain-text copy is wiped every time the control hides the password.
        _sync = true; _tb.Text = string.Empty; _sync = false;
        _tb.Visibility = Visibility.Collapsed;
        _pb.Visibility = Visibility.Visible;
        _glyph.Text = "\uE890";
        _eye.ToolTip = Lang.T("Kennwort anzeigen");
        // Unchecking raises Unchecked, which calls Hide again; that second pass finds the TextBox
        // collapsed and the button unchecked, so it stops.
        if (_eye.IsChecked == true) _eye.IsChecked = false;
    }

    public string Password
    {
        // Reads whichever box is currently visible and therefore holds the latest text.
        get => (_eye.IsChecked ?? false) ? _tb.Text : _pb.Password;
        set
        {
            _sync = true;
            _pb.Password = value ?? "";
            if (_eye.IsChecked ?? false) _tb.Text = value ?? "";
            _sync = false;
        }
    }

    public SecureString SecurePassword
    {
        get
        {
            // Copies the visible TextBox back first, because SecurePassword exists only on the
            // PasswordBox.
            if (_eye.IsChecked ?? false) { _sync = true; _pb.Password = _tb.Text; _sync = false; }
            return _pb.SecurePassword;
        }
    }

    internal bool Revealed { get => _eye.IsChecked ?? false; set => _eye.IsChecked = value; }

    public void Clear()
    {
        _sync = true;
        _pb.Clear();
        _tb.Clear();
        _sync = false;
        Hide();
    }

    /// <summary>
    /// Declared with new, so it takes effect only when called through a RevealPasswordBox
    /// reference, not through UIElement.
    /// </summary>
    public new bool Focus() => (_eye.IsChecked ?? false) ? _tb.Focus() : _pb.Focus();

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Any later Padding change is applied to both inner boxes with the button width added.
        if (e.Property == PaddingProperty) SetInnerPadding(Padding);
    }

}
