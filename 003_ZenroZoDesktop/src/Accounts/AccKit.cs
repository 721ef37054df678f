using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ZenroZo.Application;
using ZenroZo.Desktop.Bills;
using static ZenroZo.Desktop.Items.GridKit;

namespace ZenroZo.Desktop.Accounts;

// ═══════════════════════════════════════════════════════════════════
// Small controls the account pages share — an input never appears
// bare (always a labelled field), a problem is shown inline beside
// the form, and a refusal is put into words a person can read.
// ═══════════════════════════════════════════════════════════════════

public static class AccKit
{
    public static TextBox Box(string name, int max = 60, bool money = false)
    {
        var b = new TextBox
        {
            Height = 26, FontSize = 12.5, MaxLength = max,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(6, 0, 6, 0),
        };
        if (money) b.TextAlignment = TextAlignment.Right;
        AutomationProperties.SetName(b, name);
        return b;
    }

    public static DatePicker Date(string name, string day)
    {
        var p = new DatePicker
        {
            Height = 26, FontSize = 12.5,
            SelectedDate = DateTime.ParseExact(day, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture),
            DisplayDateEnd = DateTime.ParseExact(ListPage.Today(), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture),
        };
        AutomationProperties.SetName(p, name);
        return p;
    }

    /// <summary>
    /// An empty picker reads as today's local date, in the same yyyy-MM-dd form the picker was
    /// built from.
    /// </summary>
    public static string Day(DatePicker d) =>
        (d.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture);

    public static ComboBox Combo(string name,
        IEnumerable<(string key, string shown)> options, string on)
    {
        var c = new ComboBox { Height = 26, FontSize = 12.5,
            VerticalContentAlignment = VerticalAlignment.Center };
        foreach (var (key, shown) in options)
            c.Items.Add(new ComboBoxItem { Content = shown, Tag = key, IsSelected = key == on });
        AutomationProperties.SetName(c, name);
        return c;
    }

    /// <summary>
    /// Nothing selected, or an item without a string tag, gives an empty string, never null.
    /// </summary>
    public static string Picked(ComboBox c)
        => (c.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    public static void Pick(ComboBox c, string key)
    {
        // Every item whose tag equals the key is selected in turn, so with duplicate keys the last
        // one wins; an unknown key leaves the selection as it was.
        foreach (var item in c.Items.OfType<ComboBoxItem>())
            if ((string?)item.Tag == key) c.SelectedItem = item;
    }

    public static StackPanel Field(string label, FrameworkElement box, double bottom = 8)
    {
        var p = new StackPanel { Margin = new Thickness(0, 0, 0, bottom) };
        p.Children.Add(Words(label, 11.5, B("Ink2"), FontWeights.Medium));
        box.Margin = new Thickness(0, 2, 0, 0);
        p.Children.Add(box);
        return p;
    }

    public static Grid Two(FrameworkElement a, FrameworkElement b)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition());
        // The fixed 8-wide middle column is the gap, so b goes in column 2 and the two outer
        // columns share the rest equally.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.Children.Add(a);
        Grid.SetColumn(b, 2);
        g.Children.Add(b);
        return g;
    }

    /// <summary>One settings section — an explained pane, so a person
    /// knows what each choice is before they touch it.</summary>
    public static Border Pane(string title, params UIElement[] parts)
    {
        var s = new StackPanel();
        var heading = Words(title, 13.5, B("Ink"), FontWeights.Bold);
        heading.Margin = new Thickness(0, 0, 0, 8);
        s.Children.Add(heading);
        foreach (var p in parts) s.Children.Add(p);
        var scroll = new ScrollViewer { Content = s, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The scroller itself takes no focus, so Tab goes straight into the fields inside the
        // pane.
        scroll.Focusable = false;
        var card = Card(scroll, new Thickness(12, 10, 12, 12));
        // Top alignment keeps a short pane at its own height instead of stretching to fill its
        // cell.
        card.VerticalAlignment = VerticalAlignment.Top;
        return card;
    }

    /// <summary>An inline problem text, hidden until something is wrong.</summary>
    public static TextBlock Problem() => new()
    {
        FontSize = 12.5, Foreground = Hex("#b3261e"), TextWrapping = TextWrapping.Wrap,
        Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 6),
    };

    public static void Say(TextBlock problem, string text)
    {
        // Null and empty text both hide the line, so Say(problem, "") is the way to clear an
        // earlier problem.
        problem.Text = text ?? "";
        problem.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>A refusal in words a shopkeeper reads; the headline for
    /// anything the server could not name.</summary>
    public static string Refusal(Exception e)
        => e is ServerError s && s.Status is >= 400 and < 500
            ? s.Fields.Count > 0 ? s.Fields.Values.First() : s.Message
            : T("rp.failed");

    /// <summary>Refused, or cut off — anything else is a bug to escape.</summary>
    public static bool Expected(Exception e)
        => e is ServerError or System.Net.Http.HttpRequestException or TaskCanceledException;

    /// <summary>Take a control out of whatever it was standing in, so it
    /// can be set down somewhere else. Only its own parent is touched.</summary>
    public static T Detach<T>(T e) where T : FrameworkElement
    {
        // Only a Panel, Decorator or ContentControl parent is cleared; under any other parent the
        // element stays attached, and adding it elsewhere will still throw.
        switch (e.Parent)
        {
            case Panel p: p.Children.Remove(e); break;
            case Decorator b: b.Child = null; break;
            case ContentControl c: c.Content = null; break;
        }
        return e;
    }

    /// <summary>Stretches a button to full width while keeping its face
    /// centred.</summary>
    public static Button Wide(Button b)
    {
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        b.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // The face is centred only when the content is a Border with a FrameworkElement child; any
        // other content keeps the stretched alignment.
        if (b.Content is Border { Child: FrameworkElement face })
            face.HorizontalAlignment = HorizontalAlignment.Center;
        return b;
    }

    /// <summary>An amount and what it is called, in two columns that line
    /// up, the way a receipt reads.</summary>
    public static Grid Lines(IEnumerable<(string name, string amount, Brush? amt, bool strong)> lines)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var row = 0;
        foreach (var (name, amount, amt, strong) in lines)
        {
            // One row per line, in the order given; an empty sequence gives a grid with no rows.
            g.RowDefinitions.Add(new RowDefinition());
            var a = Words(name, 12.5, strong ? B("Ink") : B("Ink2"),
                strong ? FontWeights.SemiBold : default(FontWeight?));
            var v = Words(amount, 12.5, amt ?? B("Ink"),
                strong ? FontWeights.Bold : default(FontWeight?));
            v.TextAlignment = TextAlignment.Right;
            // The rule and the shade run through both columns, so a strong
            // line reads as one statement and not two cells that happen to
            // be bold.
            var left = new Border { Child = a,
                Padding = new Thickness(0, 2, 8, 2), BorderBrush = B("Line"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Background = strong ? B("Paper") : null };
            var right = new Border { Child = v,
                Padding = new Thickness(0, 2, 0, 2), BorderBrush = B("Line"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Background = strong ? B("Paper") : null };
            Grid.SetRow(left, row); Grid.SetRow(right, row); Grid.SetColumn(right, 1);
            g.Children.Add(left); g.Children.Add(right);
            row++;
        }
        return g;
    }

    /// <summary>The one text box every screen's asking goes through; closing
    /// it without saving gives null. Settable, so a test can answer in its
    /// place.</summary>
    public static Func<string, string?> AskText { get; set; } = ask =>
    {
        var box = new TextBox { Height = 28, FontSize = 13, MaxLength = 300,
            Margin = new Thickness(0, 8, 0, 10), VerticalContentAlignment = VerticalAlignment.Center };
        string? said = null;
        var win = new Window { Title = "ZenroZo", Width = 420, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = System.Windows.Application.Current.MainWindow, Background = B("Paper") };
        // The text is trimmed before it is returned, so a prompt answered with spaces gives an
        // empty string rather than null; null means only that the window was closed without
        // saving.
        var ok = Primary("Icon.Check", T("ct.save"), () => { said = box.Text.Trim(); win.Close(); });
        ok.IsDefault = true;
        var panel = new StackPanel { Margin = new Thickness(16) };
        var prompt = Words(ask, 13, B("Ink"));
        prompt.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(prompt);
        panel.Children.Add(box);
        ok.HorizontalAlignment = HorizontalAlignment.Right;
        panel.Children.Add(ok);
        win.Content = panel;
        win.Loaded += (_, _) => box.Focus();
        // ShowDialog blocks until the window closes, so said is either still null or set by the
        // save button before it is read below.
        win.ShowDialog();
        return said;
    };
}
