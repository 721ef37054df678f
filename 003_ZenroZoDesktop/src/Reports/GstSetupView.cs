/*
 * Loads the business's GST profile from the server, lets a permitted user choose the registration
 * type, state, GSTIN and legal name, checks that the answers fit together, and patches them back.
 * Fill runs on Loaded and writes the stored values while _filling is set, then redraws the type
 * buttons and enables Save. RenderTypes rebuilds the type row and ends by calling RenderExplain,
 * so the right-hand explanation follows both the type and the state combo. Save runs Check first
 * and sends nothing while it returns a message; Say shows each outcome in one of two status lines.
 */
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Bills;
using ZenroZo.Desktop.Shell;
using ZenroZo.Application;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace ZenroZo.Desktop.Reports;
using static ZenroZo.Desktop.Items.GridKit;

/// <summary>
/// The business's GST profile: registration type, state, GSTIN and legal name, with
/// each answer showing exactly where it leads.
/// </summary>
public sealed class GstSetupView : UserControl
{
    readonly ShellView _shell;
    readonly ShopServer _api;

    /// <summary>
    /// The order here is the order of the buttons, and each value also forms the translation keys
    /// "gr.su.&lt;type&gt;" and "gr.su.&lt;type&gt;.1" to ".3".
    /// </summary>
    static readonly string[] Types = ["regular", "composition", "unregistered"];
    readonly WrapPanel _typeRow = new();
    readonly ComboBox _state = new() { Height = 26, FontSize = 12.5, VerticalContentAlignment = VerticalAlignment.Center };
    /// <summary>
    /// CharacterCasing only converts typed characters, so Check and Save still upper-case the
    /// trimmed text themselves.
    /// </summary>
    readonly TextBox _gstin = new() { Height = 26, FontSize = 12.5, MaxLength = 15, VerticalContentAlignment = VerticalAlignment.Center, CharacterCasing = CharacterCasing.Upper };
    readonly TextBox _legal = new() { Height = 26, FontSize = 12.5, MaxLength = 120, VerticalContentAlignment = VerticalAlignment.Center };
    readonly StackPanel _gstinPart = new();
    readonly TextBlock _problem = new() { FontSize = 13, Foreground = Hex("#b3261e"), TextWrapping = TextWrapping.Wrap, Visibility = System.Windows.Visibility.Collapsed };
    readonly TextBlock _saved = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap, Visibility = System.Windows.Visibility.Collapsed };
    readonly StackPanel _explain = new();
    readonly System.Windows.Controls.Button _save;
    /// <summary>
    /// Stays "unregistered" until Fill loads a stored type, and Fill falls back to it when the
    /// server sends none.
    /// </summary>
    string _type = "unregistered";
    /// <summary>
    /// Set while Fill writes the fields, so the GSTIN handler does not replace the stored state
    /// with the GSTIN's prefix.
    /// </summary>
    bool _filling;

    public GstSetupView(ShellView shell)
    {
        _shell = shell; _api = shell.Api;
        _saved.Foreground = B("Sales");

        AutomationProperties.SetName(_state, T("gr.su.state"));
        AutomationProperties.SetName(_gstin, T("gr.c.gstin"));
        AutomationProperties.SetName(_legal, T("gr.su.legal"));
        // The placeholder's empty Tag makes State return "", which Check reports as "pick a
        // state".
        _state.Items.Add(new ComboBoxItem { Content = T("gr.su.pickState"), Tag = "" });
        foreach (var (code, _) in GstRules.States) _state.Items.Add(new ComboBoxItem { Content = GstRules.PlaceName(code), Tag = code });
        _state.SelectionChanged += (_, _) => RenderExplain();
        _gstin.TextChanged += (_, _) =>
        {
            if (_filling) return;
            // The two-digit code at the front of a GSTIN is the state, and nobody should have
            // to pick both places for the same fact.
            var c = _gstin.Text.Trim();
            // Runs on every edit once two characters exist, so changing the prefix to another
            // listed code moves the state combo along with it; an unlisted prefix leaves the
            // selection alone.
            if (c.Length >= 2 && GstRules.States.Any(s => s.Code == c[..2])) PickState(c[..2]);
        };

        // The discarded task is fine because Save catches its expected failures; the button stays
        // disabled until Fill succeeds, so defaults cannot be saved over the stored profile.
        _save = Primary("Icon.Save", T("gr.su.save"), () => _ = Save());
        _save.IsEnabled = false;
        Content = Build();
        Loaded += async (_, _) => await Fill();
    }

    /// <summary>
    /// True only when Info exists and grants the permission; a null Info counts as no permission.
    /// </summary>
    bool CanEdit => _shell.Info?.Can("business.update") == true;

    System.Windows.UIElement Build()
    {
        static System.Windows.Controls.StackPanel Field(string label, System.Windows.FrameworkElement box)
        {
            var s = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 0, 0, 10) };
            s.Children.Add(Words(label, 12.5, B("Ink2"), FontWeights.Medium));
            box.Margin = new System.Windows.Thickness(0, 4, 0, 0);
            s.Children.Add(box);
            return s;
        }

        // Without view permission the page is only this card, and the form and Save button are
        // never added.
        if (_shell.Info?.Can("business.view") != true)
            return Card(Words(T("rp.noAccess"), 13, B("Ink2")), new Thickness(14));

        var form = new StackPanel();
        form.Children.Add(Field(T("gr.su.type"), _typeRow));
        form.Children.Add(Field(T("gr.su.state"), _state));
        _gstinPart.Children.Add(Field(T("gr.c.gstin"), _gstin));
        form.Children.Add(_gstinPart);
        form.Children.Add(Field(T("gr.su.legal"), _legal));
        form.Children.Add(_problem);
        form.Children.Add(_saved);
        if (CanEdit)
        {
            _save.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            _save.Margin = new System.Windows.Thickness(0, 6, 0, 0);
            form.Children.Add(_save);
        }
        else form.Children.Add(Words(T("gr.su.readOnly"), 12.5, B("Ink2")));

        // Type buttons get the same flag in RenderTypes, so a read-only user sees every field but
        // changes none.
        _gstin.IsEnabled = _legal.IsEnabled = _state.IsEnabled = CanEdit;
        RenderTypes();

        // Two equal columns with an 8-pixel gap: the form on the left, the explanation on the
        // right.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var left = Card(form, new Thickness(16)); left.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        var right = Card(_explain, new Thickness(16)); right.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        Grid.SetColumn(right, 2);
        grid.Children.Add(left); grid.Children.Add(right);

        var title = Words(T("gr.setup"), 15, B("Ink"), FontWeights.Bold); title.Margin = new Thickness(0, 0, 0, 8);
        return ListPage.Screen(title, new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    }

    void RenderTypes()
    {
        _typeRow.Children.Clear();
        foreach (var t in Types)
        {
            var sel = t == _type;
            // Clicking sets _type and rebuilds the whole row, which is how the highlight moves and
            // the explanation updates.
            var b = Press(Words(T("gr." + "su." + t), 13, sel ? B("MedStrong") : B("Ink2"), FontWeights.Medium),
                sel ? B("MedSoft") : B("Paper"), sel ? B("MedStrong") : B("LineStrong"), () => { _type = t; RenderTypes(); }, height: 28, padding: new Thickness(12, 0, 12, 0),
                name: T("gr." + "su." + t));
            b.IsEnabled = CanEdit;
            b.Margin = new Thickness(0, 0, 6, 0);
            // Screen readers hear which type is chosen, since the choice is shown only by colour.
            System.Windows.Automation.AutomationProperties.SetItemStatus(b, sel ? "selected" : "");
            _typeRow.Children.Add(b);
        }
        // An unregistered business has no GSTIN, so the field is hidden rather than left empty on
        // screen.
        _gstinPart.Visibility = _type == "unregistered" ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        RenderExplain();
    }

    /// <summary>
    /// The Tag of the selected item, or "" when nothing or the placeholder is selected.
    /// </summary>
    string State => (_state.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    /// <summary>
    /// No match leaves the selection as it was; PickState("") selects the placeholder because its
    /// Tag is "".
    /// </summary>
    void PickState(string code)
    {
        foreach (var it in _state.Items.OfType<ComboBoxItem>())
            if ((string)it.Tag! == code) _state.SelectedItem = it;
    }

    void RenderExplain()
    {
        _explain.Children.Clear();
        _explain.Children.Add(Words(T("gr.su." + _type), 13.5, B("Ink"), FontWeights.Bold));
        for (var i = 1; i <= 3; i++)
        {
            var line = Words("•  " + T($"gr.su.{_type}.{i}"), 13, B("Ink2"));
            line.TextWrapping = TextWrapping.Wrap; line.Margin = new Thickness(0, 6, 0, 0);
            _explain.Children.Add(line);
        }
        // The bottom line answers the one question the whole decision turns on, so it is
        // shown for the state that is there already — not only after somebody picks one.
        if (State.Length > 0)
        {
            // Places in UtgstPlaces get the union-territory wording; any other state code gets the
            // state wording.
            var key = GstRules.UtgstPlaces.Contains(State) ? "gr.su.taxUt" : "gr.su.taxState";
            var tile = Words(T(key, ("place", GstRules.PlaceName(State))), 13, B("Ink2"));
            tile.TextWrapping = TextWrapping.Wrap;
            _explain.Children.Add(new System.Windows.Controls.Border
            {
                Child = tile, Background = B("Paper"), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 10, 0, 0)
            });
        }
        var foot = Words(T("gr.su.next"), 12, B("Ink2"));
        foot.Margin = new Thickness(0, 8, 0, 0);
        _explain.Children.Add(foot);
    }

    async Task Fill()
    {
        try
        {
            // Any missing business object or field falls back to the defaults below instead of
            // failing.
            var business = (await _api.Get("", [])) ["business"];
            _filling = true;
            _type = (string?)business?["gstType"] ?? "unregistered";
            _gstin.Text = (string?)business?["gstin"] ?? "";
            _legal.Text = (string?)business?["legalName"] ?? "";
            PickState((string?)business?["stateCode"] ?? "");
            _filling = false;
            // Called after _filling is cleared so the buttons, GSTIN visibility and explanation
            // show the loaded values.
            RenderTypes();
            // Not reached when the load fails, so Save stays disabled after an error.
            _save.IsEnabled = true;
        }
        catch (Exception e) when (e is ServerError or System.Net.Http.HttpRequestException or TaskCanceledException)
        { Say(T("rp.failed"), false); }
    }

    /// <summary>The inline problem for the current choices, or "" when they are a coherent answer.</summary>
    public string Check()
    {
        // Checks run in order: state, then unregistered (which needs no GSTIN), then empty,
        // format, and finally whether the first two characters match the state. For example, a
        // valid GSTIN starting with code A while state B is chosen yields the mismatch message
        // naming A's place.
        var gstin = _gstin.Text.Trim().ToUpperInvariant();
        if (State.Length == 0) return T("gr.su.pickState");
        if (_type == "unregistered") return "";
        if (gstin.Length == 0) return T("gr.su.needGstin");
        if (!GstRules.GstinRe.IsMatch(gstin)) return T("gr.su.badGstin");
        return gstin[..2] == State ? "" : T("gr.su.stateMismatch", ("place", GstRules.PlaceName(gstin[..2])));
    }

    void Say(string text, bool good)
    {
        // A good result shows only the success line with a tick; a bad one shows the problem line
        // unless the text is empty, so Say("", false) clears both lines.
        _problem.Visibility = good || text.Length == 0 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        _problem.Text = text;
        _saved.Visibility = good ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        _saved.Text = good ? "✓ " + text : "";
    }

    async Task Save()
    {
        var problem = Check();
        // Called even when there is no problem, to clear an earlier success or error before the
        // new attempt.
        Say(problem, false);
        if (problem.Length > 0) return;
        // Disabled for the request so it cannot be sent twice; the finally block re-enables it.
        _save.IsEnabled = false;
        try
        {
            var body = new JsonObject
            {
                ["gstType"] = _type,
                ["gstin"] = _type == "unregistered" ? null : _gstin.Text.Trim().ToUpperInvariant(),
                ["stateCode"] = State,
                ["legalName"] = _legal.Text.Trim() is { Length: > 0 } l ? l : null
            };
            await _api.Patch("", body);
            Say(T("gr.su.saved"), true);
        }
        catch (ServerError se) when (se.Status is >= 400 and < 500)
        { Say(se.Fields.Count > 0 ? string.Join(" ", se.Fields.Values) : se.Message, false); }
        catch (Exception e) when (e is ServerError or System.Net.Http.HttpRequestException or TaskCanceledException)
        { Say(T("rp.failed"), false); }
        finally { _save.IsEnabled = true; }
    }
}
