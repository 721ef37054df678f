/*
 * A side-menu button that builds its own tree of a picture, a chevron and a label inside a rounded
 * border, and redraws it from six flags. Every flag setter, and every hover or focus change, calls
 * Draw. Draw recomputes every visual from the current state, so the flags can be set in any order
 * with the same result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZenroZo.Desktop.Ui;

namespace ZenroZo.Desktop.Shell;

/// <summary>
/// One row of the side menu: its picture, its label, and its state (lit when it holds the page,
/// a group bar with its chevron, a nested row, the icon-only slim width, a row opening a panel).
/// </summary>
public class NavRow : Button
{
    private readonly Image _picture = new() { Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _label = new() { FontSize = 13, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(10, 0, 0, 0) };
    private readonly Icon _chevron = new() { Size = 14, VerticalAlignment = VerticalAlignment.Center };
    private readonly Border _face = new() { Height = 34, CornerRadius = new CornerRadius(8), Background = Brushes.Transparent };
    private readonly DockPanel _row = new() { LastChildFill = true };
    /// <summary>
    /// The flags Draw reads. Each changes only through its property, so a redraw follows each
    /// change.
    /// </summary>
    private bool _active, _group, _open, _nested, _slim, _flyout;

    public NavRow()
    {
        DockPanel.SetDock(_picture, Dock.Left);
        DockPanel.SetDock(_chevron, Dock.Right);
        // The docked children go in before the label: with LastChildFill the last child added, the
        // label, fills the space between picture and chevron.
        _row.Children.Add(_picture);
        _row.Children.Add(_chevron);
        _row.Children.Add(_label);
        _face.Child = _row;
        Content = _face;
        Cursor = Cursors.Hand;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        Margin = new Thickness(0, 1, 0, 1);
        // A resource reference, so the style is looked up from the resources in reach rather than
        // fixed here.
        SetResourceReference(StyleProperty, "BareButton");
        Ripple.Add(this, _face);
        // Hover and keyboard focus change only the background, which Draw chooses from IsMouseOver
        // and IsKeyboardFocused.
        MouseEnter += (_, _) => Draw();
        MouseLeave += (_, _) => Draw();
        GotKeyboardFocus += (_, _) => Draw();
        LostKeyboardFocus += (_, _) => Draw();
        // Gives the row its resting look before any property is set.
        Draw();
    }

    /// <summary>
    /// Picture and Label pass straight to the child controls and need no redraw.
    /// </summary>
    public ImageSource? Picture { get => _picture.Source; set => _picture.Source = value; }
    public string Label { get => _label.Text; set => _label.Text = value; }
    public bool IsActive { get => _active; set { _active = value; Draw(); } }
    public bool IsGroup { get => _group; set { _group = value; Draw(); } }
    public bool IsOpen { get => _open; set { _open = value; Draw(); } }
    public bool IsNested { get => _nested; set { _nested = value; Draw(); } }
    public bool IsSlim { get => _slim; set { _slim = value; Draw(); } }
    public bool HasFlyout { get => _flyout; set { _flyout = value; Draw(); } }

    private void Draw()
    {
        // Slim rows show only the picture, centred; nested rows sit indented under their bar.
        _label.Visibility = _slim ? Visibility.Collapsed : Visibility.Visible;
        _chevron.Visibility = !_slim && (_group || _flyout) ? Visibility.Visible : Visibility.Collapsed;
        // The chevron points down only for an open group; a flyout row always points right.
        _chevron.SetResourceReference(Icon.DataProperty, _group && _open ? "Icon.ChevronDown" : "Icon.ChevronRight");
        _chevron.SetResourceReference(Icon.ForegroundProperty, "OnMedDim");
        // A full-width nested row gets 22 of left padding against 10; a slim row has none, so the
        // picture sits centred.
        _face.Padding = _slim ? new Thickness(0) : new Thickness(_nested ? 22 : 10, 0, 10, 0);
        _row.HorizontalAlignment = _slim ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
        _picture.Width = _picture.Height = _nested ? 16 : 18;
        _label.FontWeight = _active || _group ? FontWeights.SemiBold : FontWeights.Normal;
        // Resource references keep the colours following the theme's brushes.
        _label.SetResourceReference(TextBlock.ForegroundProperty, _active ? "MedStrong" : "OnMed");
        // The background's precedence is active first, then hover or focus, then transparent.
        if (_active) _face.SetResourceReference(Border.BackgroundProperty, "MedSoft");
        else if (IsMouseOver || IsKeyboardFocused) _face.SetResourceReference(Border.BackgroundProperty, "MedTint");
        else _face.Background = Brushes.Transparent;
    }
}
