using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZenroZo.Desktop.Items;

namespace ZenroZo.Desktop.Settings;

/// <summary>
/// The widgets the settings pages are built from: sections, columns, rows, tables and the
/// read-only notices shown where a page has nothing to edit.
/// </summary>
public static class SettingsKit
{
    /// <summary>
    /// A titled group on a card, with an optional wrapped hint under the title.
    /// </summary>
    public static Border Section(string title, string? hint, params UIElement[] parts)
    {
        var stack = new StackPanel();
        stack.Children.Add(GridKit.Words(title, 13.5, GridKit.B("Ink"), FontWeights.Bold));
        // A null hint adds nothing, but an empty hint still adds an empty line.
        if (hint is not null)
        {
            var about = GridKit.Words(hint, 12, GridKit.B("Ink2"));
            about.TextWrapping = TextWrapping.Wrap;
            stack.Children.Add(about);
        }
        // Fixed 8 px spacer between the heading and the parts.
        stack.Children.Add(new Border { Height = 8 });
        foreach (var part in parts) stack.Children.Add(part);
        var card = GridKit.Card(stack, new Thickness(14, 10, 14, 12));
        card.Margin = new Thickness(0, 0, 0, 8);
        return card;
    }

    /// <summary>Two columns, then an optional <paramref name="foot"/>, in a scrollable page.</summary>
    public static ScrollViewer Columns(IEnumerable<UIElement> left, IEnumerable<UIElement> right, UIElement? foot = null)
    {
        var cols = new Grid();
        cols.ColumnDefinitions.Add(new ColumnDefinition());
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        cols.ColumnDefinitions.Add(new ColumnDefinition());
        var a = new StackPanel();
        foreach (var part in left) a.Children.Add(part);
        var b = new StackPanel();
        foreach (var part in right) b.Children.Add(part);
        // Column 1 is the 8 px gap; the left stack stays in the default column 0.
        Grid.SetColumn(b, 2);
        cols.Children.Add(a);
        cols.Children.Add(b);
        var body = new StackPanel();
        body.Children.Add(cols);
        if (foot is not null) body.Children.Add(foot);
        return new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
    }

    /// <summary>Parts side by side in equal columns with an 8 px gap.</summary>
    public static Grid Row(params FrameworkElement[] parts)
    {
        var grid = new Grid();
        for (var i = 0; i < parts.Length; i++)
        {
            // Gap columns sit between parts, so part i lands in column i * 2; with no parts the
            // grid is empty.
            if (i > 0) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(parts[i], i * 2);
            grid.Children.Add(parts[i]);
        }
        return grid;
    }

    /// <summary>A table card: a head band over the scrolling rows, clipped to the card. The head
    /// band is inset by the scroll bar's width while that bar shows, so its cells line up with the
    /// rows. <paramref name="foot"/> is an optional footer under the rows.</summary>
    public static Border Table(GridLength[] cols, string[] heads, HashSet<int>? right, StackPanel rows,
                               UIElement? foot = null)
    {
        // The footer is docked before the band and the scroller because a DockPanel sizes children
        // in order and gives the last one the leftover space; the scroller must be added last so
        // it fills what remains.
        var grid = new DockPanel();
        if (foot is not null)
            grid.Children.Add(GridKit.Docked(new Border
            {
                Child = foot,
                BorderBrush = GridKit.B("Line"),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(12, 4, 10, 4),
            }, Dock.Bottom));
        var band = new Border
        {
            Child = GridKit.Heads(cols, heads, right),
            Background = GridKit.B("Band"),
            BorderBrush = GridKit.B("Line"),
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        grid.Children.Add(GridKit.Docked(band, Dock.Top));
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false, Content = rows };
        // ScrollChanged fires when the extent or viewport changes as well as on scrolling, so the
        // band's right inset follows the bar appearing or disappearing as rows are added or the
        // card is resized.
        scroll.ScrollChanged += delegate
        {
            band.Padding = new Thickness(0, 0,
                scroll.ComputedVerticalScrollBarVisibility == Visibility.Visible ? SystemParameters.VerticalScrollBarWidth : 0, 0);
        };
        grid.Children.Add(scroll);
        var card = GridKit.Card(grid);
        // Clipping keeps the rows and band inside the card's rounded outline.
        card.ClipToBounds = true;
        return card;
    }

    /// <summary>A card saying the page is read-only, aligned to the top.</summary>
    public static Border LookOnly()
    {
        var label = GridKit.Words(GridKit.T("st.readOnly"), 13, GridKit.B("Ink2"));
        var box = GridKit.Card(label, new Thickness(16));
        box.VerticalAlignment = VerticalAlignment.Top;
        ((TextBlock)box.Child).TextWrapping = TextWrapping.Wrap;
        return box;     // it must wrap, not vanish
    }

    /// <summary>The read-only notice as a plain 12.5 px line.</summary>
    public static TextBlock ReadOnly()
        => GridKit.Words(GridKit.T("st.readOnly"), 12.5, GridKit.B("Ink2"));
}

/// <summary>A setting's on/off switch with its title and optional hint: a click toggles it;
/// disabled shows dimmed.</summary>
public sealed class SwitchRow : Button
{
    private readonly Border _track;
    private readonly Border _knob;
    private bool _on;

    public SwitchRow(string title, string? hint, bool on)
    {
        _track = new Border
        {
            Width = 36, Height = 20, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(2),
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 10, 0),
        };
        _knob = new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(6), HorizontalAlignment = HorizontalAlignment.Left };
        // A resource reference rather than a lookup, so the style follows theme or resource
        // changes after construction.
        SetResourceReference(StyleProperty, "BareButton");
        Cursor = Cursors.Hand;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        _track.Child = _knob;
        var words = new StackPanel();
        words.Children.Add(GridKit.Words(title, 13, GridKit.B("Ink"), FontWeights.Medium));
        if (hint is not null)
        {
            var about = GridKit.Words(hint, 12, GridKit.B("Ink2"));
            about.TextWrapping = TextWrapping.Wrap;
            words.Children.Add(about);
        }
        // A transparent background makes the gaps between track and text hit-testable, so clicks
        // there still reach the button.
        var line = new DockPanel { Background = Brushes.Transparent };
        line.Children.Add(GridKit.Docked(_track, Dock.Left));
        line.Children.Add(words);
        Content = new Border { Child = line, Padding = new Thickness(2, 4, 2, 4), Margin = new Thickness(0, 0, 0, 2) };
        AutomationProperties.SetName(this, title);
        // Toggling through On means a click raises Changed, while setting On from code with the
        // same value does not.
        Click += delegate { On = !On; };
        On = on;
        // Only reacts to a change in enabled state; a row created disabled keeps full opacity
        // until enabled state changes.
        IsEnabledChanged += delegate { Opacity = IsEnabled ? 1 : 0.6; };
    }

    /// <summary>Raised when the switch changes state.</summary>
    public event Action<bool>? Changed;

    public bool On
    {
        get => _on;
        set
        {
            // The colours and automation status are reapplied even when the value is unchanged, so
            // the first assignment from the constructor paints the switch; Changed is raised only
            // on a real change, so that first assignment never raises it.
            var moved = _on != value;
            _on = value;
            _track.Background = value ? GridKit.B("MedStrong") : GridKit.B("Paper");
            _track.BorderBrush = value ? GridKit.B("MedStrong") : GridKit.B("LineStrong");
            _knob.Background = value ? Brushes.White : GridKit.B("Ink2");
            // The track is 36 wide with a 2 px border, leaving 32 inside; a 12 px knob at left
            // margin 18 ends at 30, 2 px short of the far edge, mirroring the 2 px margin when
            // off.
            _knob.Margin = new Thickness(value ? 18 : 2, 0, 0, 0);
            AutomationProperties.SetItemStatus(this, value ? "on" : "off");
            if (moved) Changed?.Invoke(value);
        }
    }
}

/// <summary>The save button with a status line beside it: the button is enabled only while there
/// are unsaved changes and nothing is busy; the line shows an error, a done message, or the
/// unsaved hint.</summary>
public sealed class SaveLine : StackPanel
{
    private bool _dirty;
    private bool _busy;
    private readonly TextBlock _words = new()
    {
        FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(12, 0, 0, 0),
    };

    public SaveLine(Action save)
    {
        Orientation = Orientation.Horizontal;
        Margin = new Thickness(0, 0, 0, 4);
        Button = GridKit.Primary("Icon.Save", GridKit.T("st.save"), save);
        Children.Add(Button);
        Children.Add(_words);
        // Called before any state is set, so the button starts disabled and the line starts empty.
        Render(null, null);
    }

    public Button Button { get; }

    public bool Dirty
    {
        get => _dirty;
        set { _dirty = value; Render(null, null); }
    }

    public bool Busy
    {
        get => _busy;
        set
        {
            _busy = value;
            // Same rule as Render, but the status text is left alone, so an error or done message
            // stays visible while busy toggles.
            Button.IsEnabled = _dirty && !value;
            Button.Opacity = Button.IsEnabled ? 1 : 0.5;
        }
    }

    public void Error(string text) => Render(text, null);
    public void Done(string text)
    {
        // Clearing the flag directly, not through Dirty, avoids a second Render that would
        // overwrite the done message with the empty unsaved line.
        _dirty = false;
        Render(null, text);
    }

    private void Render(string? error, string? done)
    {
        Button.IsEnabled = _dirty && !_busy;
        Button.Opacity = Button.IsEnabled ? 1 : 0.5;
        // An error and a done message are mutually exclusive; error wins when both are given, and
        // either replaces the unsaved hint until the next Render.
        if (error is not null) { _words.Text = error; _words.Foreground = GridKit.Hex("#b3261e"); return; }
        if (done is not null) { _words.Text = "✓ " + done; _words.Foreground = GridKit.B("Sales"); return; }
        _words.Text = _dirty ? GridKit.T("st.unsaved") : "";
        _words.Foreground = _dirty ? GridKit.Amber : GridKit.B("Ink2");
    }
}
