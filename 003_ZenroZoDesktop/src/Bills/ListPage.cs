using ZenroZo.Application;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Ui;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Application = System.Windows.Application;

namespace ZenroZo.Desktop.Bills;

/// <summary>The parts the lists share — the stat strips, the search/filters
/// and the dates — so each list is only its own shape.</summary>
public static class ListPage
{
    /// <summary>Page title with its stats.</summary>
    public static DockPanel Header(string title, IList<FrameworkElement> stats,
        FrameworkElement? action = null)
    {
        var parts = new DockPanel { Margin = new(0, 0, 0, 8) };
        parts.Children.Add(GridKit.Docked(
            GridKit.Words(title, 15, GridKit.B("Ink"), FontWeights.Bold), margin: new(0, 0, 12, 0)));
        // Docked parts must be added before the strip, since the DockPanel's last child fills the
        // space that is left.
        if (action is not null) parts.Children.Add(GridKit.Docked(action, Dock.Right, new(12, 0, 0, 0)));
        var strip = GridKit.Stats(stats); strip.VerticalAlignment = VerticalAlignment.Center;
        parts.Children.Add(strip);
        return parts;
    }

    /// <summary>Filter controls laid in one row; the last part takes what is left.</summary>
    public static Grid Filters(params (FrameworkElement Part, GridLength Width)[] parts)
    {
        var row = new Grid { Margin = new(0, 0, 0, 8) };
        // Each part gets a column of its own width in order; every part but the last keeps an
        // 8-unit gap on its right, so three parts leave two gaps.
        for (var i = 0; i < parts.Length; i++)
        {
            row.ColumnDefinitions.Add(new() { Width = parts[i].Width });
            parts[i].Part.Margin = new(0, 0, i == parts.Length - 1 ? 0 : 8, 0);
            Grid.SetColumn(parts[i].Part, i);
            row.Children.Add(parts[i].Part);
        }
        return row;
    }

    /// <summary>One select; picking a choice calls back once with its key.</summary>
    public static ComboBox Combo(string name, (string Key, string Words)[] options,
        string? on, Action<string> pick)
    {
        var box = new ComboBox { Height = 26, FontSize = 12.5,
            VerticalContentAlignment = VerticalAlignment.Center };
        // Only the option whose key equals the given one starts selected; a null or unmatched key
        // leaves nothing picked.
        foreach (var (key, words) in options)
            box.Items.Add(new ComboBoxItem { Content = words, Tag = key, IsSelected = key == on });
        AutomationProperties.SetName(box, name);
        // Selection made while filling the items happens before this handler is attached, so the
        // callback fires only on later changes.
        box.SelectionChanged += (_, _) =>
        {
            // An item whose tag is not a string is skipped without calling back.
            if (box.SelectedItem is ComboBoxItem { Tag: string key }) pick(key);
        };
        return box;
    }

    /// <summary>Show a key as the selected entry.</summary>
    public static void Set(ComboBox box, string? key)
    {
        // Every match is selected in turn, so with duplicate keys the last one wins; no match
        // leaves the selection as it was.
        foreach (var item in box.Items.OfType<ComboBoxItem>())
            if ((string?)item.Tag == key) box.SelectedItem = item;
    }

    /// <summary>The list takes the space; the side panel keeps a steady width beside it.</summary>
    public static Grid Body(FrameworkElement list, FrameworkElement side, double sideWidth = 330)
    {
        var body = new Grid();
        // The first column keeps the default star width, so the list takes whatever the gap and
        // the side panel leave.
        body.ColumnDefinitions.Add(new());
        body.ColumnDefinitions.Add(new() { Width = new(8) });
        body.ColumnDefinitions.Add(new() { Width = new(sideWidth) });
        body.Children.Add(list);
        Grid.SetColumn(side, 2);
        body.Children.Add(side);
        return body;
    }

    /// <summary>Title + stats above, the list taking the space left under them.</summary>
    public static Grid Screen(params UIElement[] parts)
    {
        var screen = new Grid { Margin = new(12, 10, 12, 12) };
        for (var i = 0; i < parts.Length; i++)
        {
            // Every row sizes to its content except the last, which takes the rest; with one part
            // that part fills the screen.
            screen.RowDefinitions.Add(new()
            {
                Height = i == parts.Length - 1 ? new(1, GridUnitType.Star) : GridLength.Auto
            });
            Grid.SetRow(parts[i], i);
            screen.Children.Add(parts[i]);
        }
        // Text inside the screen inherits this brush unless a part sets its own.
        TextElement.SetForeground(screen, GridKit.B("Ink"));
        return screen;
    }

    /// <summary>Showing a–b of n, previous/next beside it.</summary>
    public static DockPanel Pager(string showing, int page, bool hasNext,
        Action back, Action next)
    {
        var pager = new DockPanel();
        pager.Children.Add(GridKit.Docked(GridKit.Words(showing, 12.5, GridKit.B("Ink2"))));
        var arrows = new StackPanel { Orientation = Orientation.Horizontal };
        var label = GridKit.Words(GridKit.T("bh.page", ("n", page)), 12.5, GridKit.B("Ink2"));
        label.Margin = new(0, 0, 8, 0); arrows.Children.Add(label);
        Button Arrow(string icon, bool on, Action go, string name)
        {
            var arrow = GridKit.Press(new Icon { Data = GridKit.Shape(icon), Size = 14,
                Foreground = GridKit.B("Ink") }, Brushes.Transparent, null, go,
                minWidth: 28, padding: new(7, 0, 7, 0), name: name);
            // A disabled arrow is also faded, so the first page and a page with no next show
            // greyed arrows.
            arrow.IsEnabled = on; arrow.Opacity = on ? 1 : 0.4;
            return arrow;
        }
        // Back is allowed only after page 1; next depends only on what the caller says.
        arrows.Children.Add(Arrow("Icon.ChevronLeft", page > 1, back, GridKit.T("md.prev")));
        arrows.Children.Add(Arrow("Icon.ChevronRight", hasNext, next, GridKit.T("md.next")));
        pager.Children.Add(GridKit.Docked(arrows, Dock.Right));
        // The empty border is the last child and fills the middle, keeping the text left and the
        // arrows right.
        pager.Children.Add(new Border());
        return pager;
    }

    /// <summary>Say what just happened above a list, with a control to dismiss it.</summary>
    public static void Say(ContentControl into, string text)
    {
        var note = new DockPanel();
        var close = GridKit.Press(new Icon { Data = GridKit.Shape("Icon.X"), Size = 14,
            Foreground = GridKit.B("Sales") }, Brushes.Transparent, null,
            () => into.Content = null, minWidth: 24, padding: new(4, 0, 4, 0),
            name: GridKit.T("common.close"));
        note.Children.Add(GridKit.Docked(close, Dock.Right));
        note.Children.Add(GridKit.Docked(new Icon { Data = GridKit.Shape("Icon.CircleCheck"),
            Size = 15, Foreground = GridKit.B("Sales") }, margin: new(0, 0, 8, 0)));
        note.Children.Add(GridKit.Words(text, 13, GridKit.B("Sales"), FontWeights.Medium));
        into.Content = new Border { Child = note, Background = GridKit.B("SalesSoft"),
            BorderBrush = GridKit.Hex("#b7dfc6"), BorderThickness = new(1),
            CornerRadius = new(8), Padding = new(12, 4, 8, 4), Margin = new(0, 0, 0, 8) };
    }

    /// <summary>One line of text in a grid row.</summary>
    public static Border Text(string text, int column, int columns, Brush? brush = null,
        FontWeight? weight = null, bool right = false, bool tip = false, bool wrap = false)
    {
        var words = GridKit.Words(text, 12.5, brush ?? GridKit.B("Ink"), weight);
        if (right) words.TextAlignment = TextAlignment.Right;
        if (tip) words.ToolTip = text;
        // Every cell has a row height of 30; a wrapping one grows to hold its lines.
        var cell = GridKit.Cell(words, column, 30, columns, 7);
        if (wrap) { words.TextWrapping = TextWrapping.Wrap; cell.Height = double.NaN; cell.MinHeight = 30; }
        return cell;
    }

    // ---- the filters --------------------------------------------------------

    /// <summary>When a bill was put away.</summary>
    public static (string Key, string Words)[] Periods =>
        [.. HistoryRules.Periods.Select(p => (p, GridKit.T("bh.p." + p)))];

    // ---- reading ------------------------------------------------------------

    /// <summary>The rows of a paged answer.</summary>
    public static List<JsonNode> Items(JsonNode? page) =>
        [.. page?["items"]?.AsArray() ?? []];

    /// <summary>A saved moment as it was written on the bill — where the day is known.</summary>
    public static string When(JsonNode? iso) =>
        HistoryRules.BillTime((string?)iso ?? "", DateTimeOffset.UtcNow);

    /// <summary>Today's date as the bills write it.</summary>
    public static string Today() => India.Today(DateTimeOffset.UtcNow);
}
