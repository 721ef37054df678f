/*
 * Builds the WPF pieces the screens put together: brushes and resource lookups, buttons, grid rows
 * and cells, stat tiles, a search field, tab strips, a scrolling list card with its pager, fact
 * sheets, mini tables and a side panel. Most members are static factories that return a new
 * element each call. Colours come either from application resources by key through B, or from
 * frozen brushes made by Hex. Clicks go back to the caller through the Action delegates it passes
 * in, and the class keeps no mutable state of its own. So a change such as a newly picked row or a
 * new page is shown by building the elements again with new arguments. The larger pieces reuse the
 * smaller ones: Press gives most buttons their face and click wiring, Cell and RowGrid lay out
 * header and list rows, and ListCard stacks tabs, heads, rows and pager.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ZenroZo.Desktop.Ui;
using Data = System.Windows.Data;

namespace ZenroZo.Desktop.Items;

/// <summary>
/// The widgets both workspaces share: the cells of the grid, the cards,
/// the tiles, the pictures, and the side panel that carries your chosen
/// medicines.
/// </summary>
public static class GridKit
{
    /// <summary>
    /// Shared static brushes. Hex freezes them, so one instance can serve every element that uses
    /// them.
    /// </summary>
    public static readonly SolidColorBrush GridLine = Hex("#d5dfdd");
    public static readonly SolidColorBrush Orange = Hex("#b4530a");
    public static readonly SolidColorBrush Amber = Hex("#9a6700");

    /// <summary>
    /// FindResource throws when the key is missing, and the cast throws when the resource is not a
    /// Brush. A misspelled key therefore fails when the element is built, not later when it is
    /// drawn.
    /// </summary>
    public static Brush B(string key) => (Brush)System.Windows.Application.Current.FindResource(key);
    public static Geometry Shape(string icon) => (Geometry)System.Windows.Application.Current.FindResource(icon);
    /// <summary>
    /// Parses a colour string and freezes the brush. A frozen brush can't be changed afterwards and
    /// can be shared freely. A string that ColorConverter can't parse throws here.
    /// </summary>
    public static SolidColorBrush Hex(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// <summary>Words, a value or two, the way the interface reads them.</summary>
    public static string T(string key, params (string Key, object? Value)[] values) =>
        Texts.T(key, values.Length == 0 ? null : values.ToDictionary(v => v.Key, v => v.Value));

    /// <summary>Twelve thousand, four hundred seventeen.</summary>
    public static string Count(long n) => n.ToString("#,##,##0", CultureInfo.GetCultureInfo("en-IN"));

    /// <summary>
    /// A missing node counts as 0, so absent count fields read as zero instead of throwing.
    /// </summary>
    public static long N(JsonNode? n) => n is null ? 0 : Js.Whole(n);

    // === the building blocks ===================================

    public static Border Card(UIElement child, Thickness? padding = null) => new()
    {
        Child = child,
        Background = Brushes.White,
        CornerRadius = new CornerRadius(12),
        BorderBrush = B("Line"),
        BorderThickness = new Thickness(1),
        Padding = padding ?? new Thickness(0),
    };

    /// <summary>A small square picture.</summary>
    public static Image Pic(string name, double size) => new()
    {
        Source = Pictures.Get(name), Width = size, Height = size,
    };

    /// <summary>The decorative pictures from the theme (medicine jar, ...).</summary>
    public static Image Art(string name, double height) => new()
    {
        Source = Pictures.Art(name), Height = height, Stretch = Stretch.Uniform,
    };

    /// <summary>A line of text the way the interface prints it.</summary>
    public static TextBlock Words(string text, double size = 13.0,
        Brush? brush = null, FontWeight? weight = null) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = brush ?? B("Ink"),
        FontWeight = weight ?? FontWeights.Normal,
        TextTrimming = TextTrimming.CharacterEllipsis,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Changes the given block in place and returns it, so it can be wrapped around a Words call
    /// inside an expression.
    /// </summary>
    public static TextBlock Right(TextBlock t) { t.TextAlignment = TextAlignment.Right; return t; }

    /// <summary>
    /// The margin is set only when one is given. Otherwise the element keeps whatever margin it
    /// already had.
    /// </summary>
    public static T Docked<T>(T e, Dock side = Dock.Left, Thickness? margin = null) where T : FrameworkElement
    {
        DockPanel.SetDock(e, side);
        if (margin is { } m) e.Margin = m;
        return e;
    }

    /// <summary>
    /// Proportional width for RowGrid columns. For example, Star(2) next to Star(1) takes two
    /// thirds of the space left over.
    /// </summary>
    public static GridLength Star(double share) => new(share, GridUnitType.Star);

    /// <summary>A holder that takes no focus of its own.</summary>
    public static ContentControl Inert() => new() { Focusable = false };

    /// <summary>
    /// Sets the column and returns the same element, so it can be used inline.
    /// </summary>
    public static T At<T>(T e, int column) where T : UIElement
    {
        Grid.SetColumn(e, column);
        return e;
    }

    /// <summary>
    /// A button you can see: a band the press ripples through and the
    /// cursor is a hand over it.
    /// </summary>
    public static Button Press(UIElement content, Brush back, Brush? border,
        System.Action go, double height = 28, Thickness? padding = null,
        string? name = null, double radius = -1, double minWidth = 0)
    {
        // A negative radius means a pill shape: half the height, so the default height 28 gives
        // radius 14. When no border brush is given, the thickness drops to 0 so the face keeps its
        // size.
        var face = new Border
        {
            Child = content, MinWidth = minWidth,
            Background = back,
            BorderBrush = border ?? Brushes.Transparent,
            BorderThickness = new Thickness(border is null ? 0 : 1),
            CornerRadius = new CornerRadius(radius < 0 ? height / 2 : radius),
            Padding = padding ?? new Thickness(14, 0, 14, 0),
            Height = height,
        };
        var button = new Button
        {
            Content = face,
            Cursor = Cursors.Hand,
        };
        // A resource reference, not a one-off lookup. The style is resolved from the element's
        // resources and follows them if the style changes.
        button.SetResourceReference(FrameworkElement.StyleProperty, "BareButton");
        // The ripple is given the inner Border face, not the button. Tile and Stat also reach into
        // b.Content, expecting this same Border.
        Ripple.Add(button, face);
        button.Click += (_, _) => go();
        // Without a name, screen readers get no label for the button, because its content is only
        // visuals.
        if (name != null) AutomationProperties.SetName(button, name);
        return button;
    }

    /// <summary>
    /// Icon first, then text, with a 6-unit gap between them. Tile relies on the text being
    /// Children[1].
    /// </summary>
    public static StackPanel IconText(string icon, string text, Brush brush,
        double size = 15, FontWeight? weight = null)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new Ui.Icon { Data = Shape(icon), Size = size, Foreground = brush,
            Margin = new Thickness(0, 0, 6, 0) });
        panel.Children.Add(Words(text, 13, brush, weight ?? FontWeights.Medium));
        return panel;
    }

    /// <summary>
    /// The three button kinds differ only in fill, border and ink. Each one uses its text as its
    /// automation name.
    /// </summary>
    public static Button Primary(string icon, string text, System.Action go) =>
        Press(IconText(icon, text, Brushes.White, 15, FontWeights.Medium), B("MedStrong"),
            null, go, 28, new Thickness(16, 0, 16, 0), text);

    public static Button Outline(string icon, string text, System.Action go, double height = 28) =>
        Press(IconText(icon, text, B("MedStrong")), Brushes.White, B("LineStrong"), go,
            height, new Thickness(14, 0, 14, 0), text);

    public static Button Tonal(string icon, string text, System.Action go, double height = 28) =>
        Press(IconText(icon, text, B("OnMedFull")), B("MedSoft"), null, go,
            height, new Thickness(14, 0, 14, 0), text);

    // === the rows and their grid ==================================

    public static Border Cell(FrameworkElement child, int column, double height,
        int columns, double pad = 7)
    {
        // Centres the child vertically inside a cell of fixed height.
        child.VerticalAlignment = VerticalAlignment.Center;
        var cell = new Border
        {
            Child = child,
            Height = height,
            Padding = new Thickness(pad, 0, pad, 0),
            BorderBrush = GridLine,
            BorderThickness = new Thickness(0, 0, column == columns - 1 ? 0 : 1, 0),
        };
        // The Border, not the child, is placed in the column. The column count is used only to
        // leave the last cell without a right divider: with columns 4, cell 3 has no right border.
        Grid.SetColumn(cell, column);
        return cell;
    }

    public static Grid RowGrid(GridLength[] columns)
    {
        var g = new Grid();
        foreach (var w in columns) g.ColumnDefinitions.Add(new ColumnDefinition { Width = w });
        return g;
    }

    /// <summary>The heading row.</summary>
    public static Grid Heads(GridLength[] columns, string[] heads, HashSet<int>? right = null)
    {
        // The heading row uses the same column widths as the data rows. This is what keeps each
        // heading over its values.
        var row = RowGrid(columns);
        for (var i = 0; i < heads.Length; i++)
        {
            var t = Words(heads[i].ToUpper(CultureInfo.InvariantCulture), 11, B("Ink2"), FontWeights.Medium);
            // The "#" check comes after the right-alignment check, so a "#" heading stays centred
            // even when its index is listed as right-aligned.
            if (right?.Contains(i) == true) t.TextAlignment = TextAlignment.Right;
            if (heads[i] == "#") t.TextAlignment = TextAlignment.Center;
            row.Children.Add(Cell(t, i, 28, columns.Length));
        }
        return row;
    }

    /// <summary>
    /// One row. Picking it carries it to the side panel, and the row
    /// under the cursor is shown painted.
    /// </summary>
    public static Border Line(Grid cells, bool picked, string name, System.Action pick)
    {
        // The picked state is captured when the row is built, and the hover handlers never paint
        // over a picked row. Showing a different pick means building the row again.
        var face = new Border
        {
            Child = cells,
            BorderBrush = GridLine,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Background = picked ? B("MedSoft") : Brushes.Transparent,
            Cursor = Cursors.Hand,
        };
        face.MouseEnter += (_, _) => { if (!picked) face.Background = B("Paper"); };
        face.MouseLeave += (_, _) => { if (!picked) face.Background = Brushes.Transparent; };
        face.MouseLeftButtonUp += (_, e) =>
        {
            // A button inside the row does its own thing, and it does not
            // go on to carry the row.
            if (e.OriginalSource is DependencyObject d && IsIn<ButtonBase>(d)) return;
            pick();
        };
        AutomationProperties.SetName(face, name);
        return face;
    }

    /// <summary>True when the visible element sits inside the given kind of control.</summary>
    public static bool IsIn<TControl>(DependencyObject d) where TControl : DependencyObject
    {
        // Starts at d itself and climbs visual parents until there are none. So true also comes
        // back when d is itself a TControl.
        for (DependencyObject? x = d; x != null; x = System.Windows.Media.VisualTreeHelper.GetParent(x))
            if (x is TControl) return true;
        return false;
    }

    /// <summary>
    /// For callers that don't need the clicked element. It forwards to the overload below and drops
    /// the argument.
    /// </summary>
    public static Border MoreCell(int column, double height, int columns, string name, System.Action go) =>
        MoreCell(column, height, columns, name, _ => go());

    public static Border MoreCell(int column, double height, int columns, string name,
        System.Action<FrameworkElement> go)
    {
        // The lambda needs the button it belongs to, which doesn't exist until Press returns. Self
        // is filled in right after, and the lambda only runs on a click, by which time it is set.
        // The caller gets the button to place something such as a menu against it.
        Button? self = null;
        var more = Press(
            new Ui.Icon { Data = Shape("Icon.EllipsisVertical"), Size = 15, Foreground = B("Ink2") },
            Brushes.Transparent, null, () => go(self!), 24,
            new Thickness(4, 0, 4, 0), T("md.more") + " " + name, -1);
        self = more;
        more.ToolTip = T("md.more");
        more.HorizontalAlignment = HorizontalAlignment.Center;
        var cell = Cell(more, column, height, columns);
        // Padding is removed so the 24-high round button sits centred in the cell without
        // squeezing.
        cell.Padding = new Thickness(0);
        return cell;
    }

    /// <summary>Eight pale bars while the rows are yet to come.</summary>
    public static System.Collections.Generic.IEnumerable<UIElement> Loading()
    {
        // A lazy iterator: the bars are made only as the caller enumerates, and enumerating again
        // makes eight new ones.
        for (var i = 0; i < 8; i++)
        {
            var bar = new Border { Padding = new Thickness(10, 9, 10, 9),
                BorderBrush = GridLine, BorderThickness = new Thickness(0, 0, 0, 1) };
            bar.Child = new Border { Height = 13, CornerRadius = new CornerRadius(4), Background = B("Sunken") };
            yield return bar;
        }
    }

    public static UIElement Empty(string title, string? hint = null)
    {
        var box = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 24, 0, 24) };
        box.Children.Add(Art("medicine-jar", 96));
        box.Children.Add(Align(Words(title, 13, B("Ink"), FontWeights.Medium), 8));
        // The hint line is added only when there is one, so a title-only message has no empty gap
        // under it.
        if (hint != null) box.Children.Add(Align(Words(hint, 12.5, B("Ink2")), 4));
        return box;

        // A local static function, so it can't capture anything from the method. It centres the
        // block and sets its top margin.
        static TextBlock Align(TextBlock t, double top) { t.HorizontalAlignment = HorizontalAlignment.Center; t.Margin = new Thickness(0, top, 0, 0); return t; }
    }

    // === the stat tiles and the search =============================

    /// <summary>
    /// The headline cards: an icon in a soft disc, the count in bold, the
    /// label beside it. A card with an action is a button.
    /// </summary>
    public static FrameworkElement Stat(string icon, string title, string? value = null,
        bool on = false, System.Action? open = null, bool small = false)
    {
        // The small flag shrinks the padding, disc, icon, text, corner and height together. The
        // default tile is 32 high and the small one 28.
        var pad = small ? 8 : 12;
        var face = new DockPanel();
        var disc = small ? 20 : 24;
        face.Children.Add(Docked(new Border
        {
            Width = disc, Height = disc,
            CornerRadius = new CornerRadius(disc / 2),
            Background = Hex("#26ffffff"),
            Child = new Ui.Icon { Data = Shape(icon), Size = small ? 12 : 14,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center },
        }, Dock.Left, new Thickness(0, 0, small ? 6 : 8, 0)));
        // With no value yet, a pale block stands in its place at about the same size, so the tile
        // doesn't change width when the count arrives.
        face.Children.Add(Docked(
            value != null
                ? (FrameworkElement)Words(value, small ? 13.5 : 16, Brushes.White, FontWeights.Bold)
                : new Border { Height = small ? 14 : 16, Width = small ? 26 : 30,
                    CornerRadius = new CornerRadius(4), Background = Hex("#40ffffff") },
            Dock.Right, new Thickness(small ? 6 : 8, 0, 0, 0)));
        // Added last, so the DockPanel gives the title whatever width is left between the disc on
        // the left and the value on the right.
        face.Children.Add(Words(title, small ? 12 : 12.5, Hex("#e6ffffff"), FontWeights.Medium));
        var fill = B("MedStrong");
        // A tile with no action is a plain Border: no hand cursor, no ripple and no click.
        if (open == null) return new Border
        {
            Child = face, Background = fill, CornerRadius = new CornerRadius(small ? 9 : 10),
            Padding = new Thickness(pad, 0, pad, 0),
            Height = small ? 28 : 32,
        };
        // The border brush is passed only when on. Press then gives it thickness 1, which the next
        // line raises to 2 to mark the selected tile.
        var b = Press(face, B("MedStrong"), on ? B("OnMed") : null, open,
            small ? 28 : 32, new Thickness(pad, 0, pad, 0), title,
            small ? 9 : 10);
        if (on) ((Border)b.Content).BorderThickness = new Thickness(2);
        // Stretches the DockPanel face across the button, so the value docks to the far right
        // instead of sitting next to the title.
        b.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        return b;
    }

    /// <summary>The tiles in one row, evenly shared, with a gap between them.</summary>
    public static UniformGrid Stats(IList<FrameworkElement> cards)
    {
        // One row with as many equal columns as cards.
        var bar = new UniformGrid { Rows = 1, Columns = cards.Count };
        for (var i = 0; i < cards.Count; i++)
        {
            // Every inner edge gets 4, so neighbours end up 8 apart while the outer edges stay
            // flush. For three cards the margins are (0,4), (4,4), (4,0).
            cards[i].Margin = new Thickness(i == 0 ? 0 : 4, 0, i == cards.Count - 1 ? 0 : 4, 0);
            bar.Children.Add(cards[i]);
        }
        return bar;
    }

    /// <summary>
    /// A field with a magnifier in it and a word for the emptiness. The
    /// word is the field's own name and its prompt text.
    /// </summary>
    public static Grid SearchBox(TextBox box, string label)
    {
        // The left padding of 30 leaves room for the magnifier, which sits 10 in from the edge and
        // is 15 wide. The hint's left margin of 31 lines its text up where typed text begins.
        box.Height = 26;
        box.FontSize = 12.5;
        box.Padding = new Thickness(30, 0, 10, 0);
        box.VerticalContentAlignment = VerticalAlignment.Center;
        box.BorderBrush = B("LineStrong");
        AutomationProperties.SetName(box, label);
        var hint = Words(label, 12.5, B("Ink3"));
        hint.Margin = new Thickness(31, 0, 10, 0);
        // The hint and the magnifier ignore the mouse, so clicks on them fall through to the text
        // box under them.
        hint.IsHitTestVisible = false;
        // The prompt shows only while the field is empty, and it is re-checked on every text
        // change.
        box.TextChanged += (_, _) => hint.Visibility = box.Text.Length == 0
            ? Visibility.Visible : Visibility.Collapsed;
        var glass = new Ui.Icon { Data = Shape("Icon.Search"), Size = 15,
            Foreground = B("Ink2"), HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(10, 0, 0, 0), IsHitTestVisible = false };
        // All three share one grid cell and stack in this order, so the hint and the glass draw
        // over the box.
        return new Grid { Children = { box, hint, glass } };
    }

    /// <summary>
    /// The tabs in one strip, each a button carrying the name of its tab
    /// and, where known, its count.
    /// </summary>
    public static WrapPanel Tabs((string Key, string Words)[] tabs, string current,
        JsonNode? counts, System.Action<string> open)
    {
        var bar = new WrapPanel();
        foreach (var (key, words) in tabs)
        {
            var on = current == key;
            // The count is added only when the counts node has this key. For example "Sold" with
            // 1204 becomes "Sold (1,204)", and with no entry just "Sold".
            var count = counts?[key] is { } n ? " (" + Count(Js.Whole(n)) + ")" : "";
            var face = TabFace(T(words) + count, on);
            var stop = new Button
            {
                Content = face, Cursor = Cursors.Hand,
            };
            stop.SetResourceReference(FrameworkElement.StyleProperty, "BareButton");
            AutomationProperties.SetName(stop, T(words));
            // Marks the current tab for assistive technology, since the underline alone is only
            // visual.
            AutomationProperties.SetItemStatus(stop, on ? "selected" : "");
            // Hands the tab's key back to the caller. Nothing here changes which tab is on, so the
            // strip must be rebuilt to show the new one.
            stop.Click += (_, _) => open(key);
            bar.Children.Add(stop);
        }
        return bar;
    }

    public static Grid TabFace(string text, bool on, double height = 30)
    {
        var label = Words(text, 12.5, on ? B("MedStrong") : B("Ink2"), FontWeights.Medium);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        var rule = new Border
        {
            Height = 3, CornerRadius = new CornerRadius(3, 3, 0, 0),
            Background = on ? B("MedStrong") : Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(6, 0, 6, 0),
        };
        // A transparent background, not a null one, makes the whole face take mouse hits,
        // including the empty space around the label.
        var face = new Grid { Height = height, Background = Brushes.Transparent };
        face.Children.Add(new Border { Padding = new Thickness(12, 0, 12, 0), Child = label });
        face.Children.Add(rule);
        // Only tabs that are not selected react to hover, so the current tab keeps its look.
        if (!on)
        {
            face.MouseEnter += (_, _) => face.Background = B("Sunken");
            face.MouseLeave += (_, _) => face.Background = Brushes.Transparent;
        }
        return face;
    }

    // === the table card and the pages ==============================

    /// <summary>
    /// The surface around the rows: the tabs, the named columns that stay
    /// above the scrolling rows, and the pager. The band beneath the columns
    /// is widened by the scrollbar beside it, so the words stay over the
    /// numbers.
    /// </summary>
    public static Border ListCard(UIElement tabs, UIElement heads, UIElement rows,
        UIElement foot)
    {
        // DockPanel lays out children in the order they are added: tabs at the top, pager at the
        // bottom, column heads under the tabs, and the scroller, added last, fills the space left.
        var face = new DockPanel();
        face.Children.Add(Docked(new Border
        {
            Child = tabs, BorderBrush = B("Line"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(4, 0, 6, 0),
        }, Dock.Top));
        face.Children.Add(Docked(new Border
        {
            Child = foot, BorderBrush = B("Line"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(12, 4, 10, 4),
        }, Dock.Bottom));
        var band = new Border
        {
            Child = heads,
            Background = B("Band"),
            BorderBrush = B("Line"),
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        face.Children.Add(Docked(band, Dock.Top));
        // Only the rows scroll, so the heads in the band above stay in view.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Focusable = false,
            Content = rows,
        };
        // ScrollChanged also fires when the content or viewport size changes. Whenever the
        // vertical bar is showing, the band gets right padding of the bar's width, so its columns
        // share the rows' width and each heading stays above its numbers.
        scroll.ScrollChanged += (_, _) => band.Padding = new Thickness(0, 0,
            scroll.ComputedVerticalScrollBarVisibility == Visibility.Visible
                ? SystemParameters.VerticalScrollBarWidth : 0, 0);
        face.Children.Add(scroll);
        return Card(face);
    }

    /// <summary>
    /// A range, how many to a page, and the buttons: the numbers that help,
    /// and a step at either end.
    /// </summary>
    public static DockPanel Pager(string showing, int page, int pages, int size,
        System.Action<int> toPage, System.Action<int> toSize)
    {
        var bar = new DockPanel();
        bar.Children.Add(Docked(Words(showing, 12.5, B("Ink2")), Dock.Left));

        var right = new StackPanel { Orientation = Orientation.Horizontal };
        // The handler is attached after the items are marked selected, so building the pager never
        // calls toSize. A size other than 25, 50 or 100 leaves nothing selected.
        var sizes = new ComboBox
        {
            Height = 28, MinWidth = 104, FontSize = 12.5,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
        foreach (var s in new[] { 25, 50, 100 })
            sizes.Items.Add(new ComboBoxItem
            {
                Content = T("md.perPage", ("n", s)), Tag = s, IsSelected = s == size,
            });
        sizes.SelectionChanged += (_, _) =>
        {
            // Re-picking the size already in use does nothing.
            if (sizes.SelectedItem is ComboBoxItem it && it.Tag is int n && n != size)
                toSize(n);
        };
        right.Children.Add(sizes);
        // Previous is disabled on page 1 and Next on the last page. When enabled, they ask for
        // page minus one and page plus one.
        right.Children.Add(PageButton(
            new Ui.Icon { Data = Shape("Icon.ChevronLeft"), Size = 14, Foreground = B("Ink") },
            T("md.prev"), page > 1, false, () => toPage(page - 1)));
        // A 0 from PageNumbers stands for a gap and is drawn as an ellipsis. Any other value
        // becomes a numbered button, and pressing the current page does nothing.
        foreach (var n in MedicineRules.PageNumbers(page, pages))
            right.Children.Add(n == 0
                ? Words("…", 13, B("Ink2"))
                : PageButton(
                    Words(n.ToString(CultureInfo.InvariantCulture), 12.5,
                        n == page ? Brushes.White : B("Ink"), FontWeights.Medium),
                    n.ToString(CultureInfo.InvariantCulture), true, n == page,
                    () => { if (n != page) toPage(n); }));
        right.Children.Add(PageButton(
            new Ui.Icon { Data = Shape("Icon.ChevronRight"), Size = 14, Foreground = B("Ink") },
            T("md.next"), page < pages, false, () => toPage(page + 1)));
        bar.Children.Add(Docked(right, Dock.Right));
        // A last, empty child takes up the middle space that LastChildFill would otherwise give to
        // the right-hand group.
        bar.Children.Add(new Border());
        return bar;
    }

    /// <summary>
    /// Disabled buttons are dimmed to 0.4 opacity, keep the arrow cursor and get no hover. The
    /// current page is filled with MedStrong.
    /// </summary>
    static Button PageButton(FrameworkElement content, string name, bool enabled, bool current,
        System.Action go)
    {
        content.HorizontalAlignment = HorizontalAlignment.Center;
        var face = new Border
        {
            MinWidth = 28, Height = 28, CornerRadius = new CornerRadius(14),
            Margin = new Thickness(2, 0, 2, 0), Padding = new Thickness(6, 0, 6, 0),
            Background = current ? B("MedStrong") : Brushes.Transparent,
            Child = content, Opacity = enabled ? 1 : 0.4,
        };
        if (!current && enabled)
        {
            face.MouseEnter += (_, _) => face.Background = B("Sunken");
            face.MouseLeave += (_, _) => face.Background = Brushes.Transparent;
        }
        var button = new Button
        {
            Content = face, Cursor = enabled ? Cursors.Hand : Cursors.Arrow, IsEnabled = enabled,
        };
        button.SetResourceReference(FrameworkElement.StyleProperty, "BareButton");
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => go();
        return button;
    }

    // === the number's own sheet =======================================

    /// <summary>The facts the full view opens with: a key, and the words set out beside it.</summary>
    public static Grid Facts(IList<(string Key, TextBlock Value)> rows, double keyWidth = 104)
    {
        var box = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        box.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(keyWidth) });
        box.ColumnDefinitions.Add(new ColumnDefinition());
        for (var i = 0; i < rows.Count; i++)
        {
            box.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Sets the tooltip from the text the value holds right now, so a value cut short on
            // screen can still be read in full.
            rows[i].Value.ToolTip = rows[i].Value.Text;
            var key = new Border
            {
                Child = Words(rows[i].Key, 12.5, B("Ink2")),
                BorderBrush = Hex("#b3e2ded5"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 3, 0, 3),
            };
            var value = new Border
            {
                Child = rows[i].Value,
                BorderBrush = Hex("#b3e2ded5"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 3, 0, 3),
            };
            Grid.SetRow(key, i);
            Grid.SetRow(value, i);
            Grid.SetColumn(value, 1);
            box.Children.Add(key);
            box.Children.Add(value);
        }
        return box;
    }

    public static Border Advice(string text, string tone)
    {
        // Any tone other than red, orange or amber gets the default pair. The orange and amber
        // inks match the Orange and Amber fields.
        var (ink, back) = tone switch
        {
            "red" => ("#b42318", "#fde8e6"),
            "orange" => ("#b4530a", "#fcebdc"),
            "amber" => ("#9a6700", "#fbf1d3"),
            _ => ("#18794e", "#e3f3ea"),
        };
        var face = new DockPanel();
        face.Children.Add(Docked(new Ui.Icon { Data = Shape("Icon.Lightbulb"), Size = 13,
            Foreground = Hex(ink), VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 6, 0) }, Dock.Left));
        // The advice text wraps, unlike Words, which trims with an ellipsis.
        face.Children.Add(new TextBlock { Text = text, FontSize = 12,
            Foreground = Hex(ink), TextWrapping = TextWrapping.Wrap });
        return new Border
        {
            Background = Hex(back), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 8, 0, 0),
            Child = face,
        };
    }

    /// <summary>A sub-list that shows the whole thing, taking room in proportion.</summary>
    public static Border MiniTable(double[] widths, string[] heads, HashSet<int> right,
        IEnumerable<FrameworkElement[]>? lines)
    {
        // Every row is built from the same star widths, so columns line up between the head and
        // the lines. For example, widths {2,1,1} give half, a quarter and a quarter.
        Grid Row()
        {
            var g = new Grid();
            foreach (var w in widths) g.ColumnDefinitions.Add(new ColumnDefinition
            { Width = new GridLength(w, GridUnitType.Star) });
            return g;
        }
        var box = new StackPanel();
        var head = Row();
        for (var i = 0; i < heads.Length; i++)
        {
            var h = Words(heads[i].ToUpper(CultureInfo.InvariantCulture), 10.5, B("Ink2"), FontWeights.Medium);
            if (right.Contains(i)) h.TextAlignment = TextAlignment.Right;
            head.Children.Add(Cell(h, i, 24, heads.Length, 6));
        }
        box.Children.Add(new Border { Child = head, Background = B("Band"),
            BorderBrush = B("Line"), BorderThickness = new Thickness(0, 0, 0, 1) });
        // Null lines mean the data is still loading, so one pale bar is shown. This is not the
        // same as an empty list.
        if (lines == null)
            box.Children.Add(new Border
            {
                Height = 13, CornerRadius = new CornerRadius(4),
                Background = B("Sunken"), Margin = new Thickness(6, 7, 6, 7),
            });
        var any = false;
        foreach (var line in lines ?? [])
        {
            any = true;
            var row = Row();
            for (var i = 0; i < line.Length; i++)
            {
                // Right alignment reaches only cells that are TextBlocks. Other elements keep
                // their own alignment.
                if (right.Contains(i) && line[i] is TextBlock tb) tb.TextAlignment = TextAlignment.Right;
                // The divider rule uses the line's own length, so a line with fewer cells than the
                // heads leaves off the divider after its last cell.
                row.Children.Add(Cell(line[i], i, 26, line.Length, 6));
            }
            box.Children.Add(new Border { Child = row, BorderBrush = GridLine,
                BorderThickness = new Thickness(0, 1, 0, 0) });
        }
        // A list that was given but held no lines shows a single dash instead of staying blank.
        if (lines != null && !any)
            box.Children.Add(new Border
            {
                Padding = new Thickness(6, 5, 6, 5),
                Child = Words("—", 12, B("Ink2")),
            });
        // ClipToBounds keeps the band's square corners from drawing past the rounded outline.
        return new Border
        {
            Child = box, BorderBrush = B("Line"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), ClipToBounds = true,
        };
    }

    // === the side panel, the shortcuts, the counting band ======================

    public static Button Tile(string icon, string label, System.Action go)
    {
        var face = IconText(icon, label, B("MedStrong"), 13);
        var b = Press(face, Brushes.White, B("LineStrong"), go, 30,
            new Thickness(6, 0, 6, 0), label);
        // This reaches into what Press and IconText built: the Border face, its StackPanel, and
        // the TextBlock at index 1. Changing either builder's layout breaks these casts.
        var stack = (StackPanel)((Border)b.Content).Child;
        stack.HorizontalAlignment = HorizontalAlignment.Center;
        ((TextBlock)stack.Children[1]).FontSize = 12;
        b.Margin = new Thickness(2, 0, 2, 0);
        return b;
    }

    /// <summary>
    /// The right side of the desk: your chosen medicines under their title,
    /// and the actions beneath them. The panel grows no higher than the room
    /// it is given, so the body scrolls.
    /// </summary>
    public static Border SidePanel(string title, UIElement body, UIElement? actions, FrameworkElement room)
    {
        var panel = new DockPanel();
        panel.Children.Add(Docked(Words(title, 14, B("Ink"), FontWeights.SemiBold),
            Dock.Top, new Thickness(0, 0, 0, 6)));
        // An actions element that is not a FrameworkElement is not added.
        if (actions is FrameworkElement f)
            panel.Children.Add(Docked(f, Dock.Bottom, new Thickness(0, 8, 0, 0)));
        // Added last, so the scroller fills the space between title and actions and the body
        // scrolls there.
        panel.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false, Content = body,
        });
        var card = Card(panel, new Thickness(10, 8, 10, 10));
        // With Top alignment the card sizes to its content. The binding below caps it at the
        // height of room, so a long body scrolls instead of stretching the card.
        card.VerticalAlignment = VerticalAlignment.Top;
        card.SetBinding(FrameworkElement.MaxHeightProperty,
            new Data.Binding("ActualHeight") { Source = room });
        return card;
    }

    /// <summary>The counting band: a picture and the given content beside it.</summary>
    public static Border Banner(string art, FrameworkElement who)
    {
        // The who element is the last child, so it fills the width beside the 60-high picture.
        return new Border
        {
            Child = new DockPanel
            {
                Children = { Docked(Art(art, 60), Dock.Left, new Thickness(0, 0, 10, 0)), who },
            },
            Background = Hex("#99cde8e6"),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10, 8, 10, 8),
        };
    }

    /// <summary>
    /// Like Empty, but set on its own card and aligned to the top, so it doesn't stretch to the
    /// full height.
    /// </summary>
    public static Border Nothing(string art, string text)
    {
        var box = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        box.Children.Add(Art(art, 96));
        var words = Words(text, 13, B("Ink2"));
        words.HorizontalAlignment = HorizontalAlignment.Center;
        words.Margin = new Thickness(0, 8, 0, 0);
        box.Children.Add(words);
        var card = Card(box, new Thickness(14));
        card.VerticalAlignment = VerticalAlignment.Top;
        return card;
    }

    public static TextBlock StockText(string qty, string status, double size = 12)
    {
        // An "out" status gives Danger in semibold and "low" gives Orange. Any other status,
        // including an unknown one, gives plain Ink.
        var t = Words(MedicineRules.Qty(qty), size,
            status == "out" ? B("Danger") : status == "low" ? Orange : B("Ink"),
            status == "out" ? FontWeights.SemiBold : FontWeights.Normal);
        t.TextAlignment = TextAlignment.Right;
        return t;
    }

    /// <summary>
    /// A missing day shows a dash. Otherwise the month text is coloured by how the day compares
    /// with today.
    /// </summary>
    public static TextBlock ExpiryText(string? day, string today, double size = 12) =>
        day == null ? (TextBlock)Words("—", size)
            : MedicineRules.ExpiryTone(day, today) switch
        {
            MedicineRules.Tone.Expired => Words(MedicineRules.ExpiryMonth(day), size,
                Hex("#b42318"), FontWeights.Medium),
            MedicineRules.Tone.Near => Words(MedicineRules.ExpiryMonth(day), size,
                Amber, FontWeights.Medium),
            _ => Words(MedicineRules.ExpiryMonth(day), size),
        };

    /// <summary>
    /// Passes a formatter so each message gets its number in Indian grouping.
    /// </summary>
    public static string LowOut(JsonNode r) =>
        CompanyRules.LowOut(N(r["low"]), N(r["out"]),
            (k, n) => T(k, ("n", Count(n))));

    /// <summary>
    /// Out outranks low: out 2 and low 5 give Danger semibold. Only when both are 0 does it fall to
    /// plain Ink2.
    /// </summary>
    public static (Brush Brush, FontWeight Weight) LowOutTone(JsonNode r) =>
        N(r["out"]) > 0 ? (B("Danger"), FontWeights.SemiBold)
            : N(r["low"]) > 0 ? (Orange, FontWeights.Normal) : (B("Ink2"), FontWeights.Normal);

    public static string Value(JsonNode r)
    {
        // Without a valuePaise key, the sale value is shown instead, and a missing sale value
        // reads as 0 through N.
        if (r is not JsonObject o || !o.ContainsKey("valuePaise"))
            return MedicineRules.Rupees(N(r["saleValuePaise"]));
        // When the key is there but holds JSON null, the indexer gives null and a dash is shown
        // instead of a sum.
        return r["valuePaise"] is { } v ? MedicineRules.Rupees(Js.Whole(v)) : "—";
    }
}
