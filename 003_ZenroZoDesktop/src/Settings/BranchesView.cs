/*
 * Lists the shop's branches in a numbered table, with header stats for open branches and the
 * plan's branch limit, and a side pane for adding or editing a branch. Load fetches the data once
 * the control is loaded, then RenderHead and Render rebuild the header, rows and pane from the
 * shared `_branches`, `_limit` and `_picked` fields. Picking a row sets `_picked` and re-renders,
 * and the pane shows that branch's form. Saving posts or patches the branch and then calls Load
 * again, so the screen always reflects what the server returned.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ZenroZo.Application;
using ZenroZo.Desktop.Accounts;
using ZenroZo.Desktop.Bills;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Shell;

namespace ZenroZo.Desktop.Settings;

/// <summary>
/// The shop's branches. One is the main branch, which cannot be paused; any other can be.
/// </summary>
public sealed class BranchesView : UserControl
{
    /// <summary>
    /// A fixed 32-pixel number column, then name, address and status sharing the remaining width in
    /// 30/50/20 star proportions.
    /// </summary>
    static readonly GridLength[] Cols = [new GridLength(32), GridKit.Star(30), GridKit.Star(50), GridKit.Star(20)];
    readonly ShellView _shell;
    readonly ShopServer _api;
    readonly ContentControl _head = GridKit.Inert();
    readonly ContentControl _said = GridKit.Inert();
    readonly StackPanel _rows = new();
    readonly ContentControl _side = GridKit.Inert();

    List<JsonNode> _branches = [];
    JsonNode? _limit;
    bool _loaded;
    // The row chosen for edit, by its id.
    string? _picked;

    public BranchesView(ShellView shell)
    {
        _shell = shell;
        _api = shell.Api;
        Content = Build();
        // Reloads every time the control raises Loaded, not just on the first one.
        Loaded += async (_, _) => await Load();
    }

    bool CanEdit => _shell.Info?.Can("branch.manage") == true;

    UIElement Build()
    {
        if (_shell.Info?.Can("business.view") != true)
            return GridKit.Card(GridKit.Words(GridKit.T("rp.noAccess"), 13, GridKit.B("Ink2")), new(14));

        RenderHead();
        var table = SettingsKit.Table(Cols, ["#", GridKit.T("br.name"), GridKit.T("br.address"), GridKit.T("rp.c.status")],
            [], _rows);
        return ListPage.Screen(_head, _said, ListPage.Body(table, _side, 320));
    }

    void RenderHead()
    {
        // Only a numeric limit is shown; a missing or non-numeric value falls back to the "no
        // limit" text below.
        var limit = _limit is { } l && l.GetValueKind() == System.Text.Json.JsonValueKind.Number ? Js.Whole(l).ToString(CultureInfo.InvariantCulture) : null;
        _head.Content = ListPage.Header(GridKit.T("st.branches"),
        [
            GridKit.Stat("Icon.Building2", GridKit.T("br.open"), _loaded ? _branches.Count(b => (bool?)b["active"] != false).ToString(CultureInfo.InvariantCulture) : null),
            GridKit.Stat("Icon.Building2", GridKit.T("br.limit"), _loaded ? limit ?? GridKit.T("br.noLimit") : null),
        ], CanEdit ? GridKit.Primary("Icon.Plus", GridKit.T("br.add"), () => { _picked = null; Render(); }) : null);
    }

    async Task Load()
    {
        try
        {
            var data = await _api.Get("");
            // A missing "branches" array gives an empty list rather than an exception.
            _branches = ((JsonArray?)data["branches"])?.Select(n => n!).ToList() ?? [];
            _limit = data["plan"]?["limits"]?["branches"];
            // Set only on success, so after a failed load the header stats stay empty.
            _loaded = true;
        }
        catch (Exception ex) when (AccKit.Expected(ex))
        {
            ListPage.Say(_said, GridKit.T("rp.failed"));
        }
        // Runs after failures too, so the header and rows are rebuilt either way.
        RenderHead();
        Render();
    }

    void Render()
    {
        _rows.Children.Clear();
        for (var i = 0; i < _branches.Count; i++)
        {
            var branch = _branches[i];
            var id = (string)branch["id"]!;
            // Only an explicit false marks a branch as closed; a missing value reads as open.
            var shut = (bool?)branch["active"] == false;
            var box = GridKit.RowGrid(Cols);
            box.Children.Add(ListPage.Text((i + 1).ToString(CultureInfo.InvariantCulture), 0, Cols.Length, GridKit.B("Ink2")));
            box.Children.Add(ListPage.Text((string?)branch["name"] ?? "", 1, Cols.Length, shut ? GridKit.B("Ink2") : null, FontWeights.SemiBold));
            var address = (string?)branch["address"];
            box.Children.Add(ListPage.Text(address is { Length: > 0 } ? address : "—", 2, Cols.Length, shut ? GridKit.B("Ink2") : null));
            // The main branch is labelled as main even if it is marked inactive.
            box.Children.Add(ListPage.Text((bool?)branch["isDefault"] == true ? GridKit.T("br.main")
                : shut ? GridKit.T("br.closed") : GridKit.T("br.isOpen"), 3, Cols.Length, shut ? GridKit.B("Ink2") : null));

            // Clicking a row selects it by id and rebuilds every row and the side pane.
            _rows.Children.Add(GridKit.Line(box, id == _picked, $"{GridKit.T("br.name")}: {(string)branch["name"]!}",
                () => { _picked = id; Render(); }));
        }
        // With no id picked, or none matching, FirstOrDefault gives null and the pane becomes the
        // add form.
        _side.Content = CanEdit ? Form(_branches.FirstOrDefault(b => (string)b["id"]! == _picked)) : SettingsKit.LookOnly();
    }

    Border Form(JsonNode? branch)
    {
        var nameBox = AccKit.Box(GridKit.T("br.name"), 60);
        var addressBox = AccKit.Box(GridKit.T("br.address"), 200);
        nameBox.Text = (string?)branch?["name"] ?? "";
        addressBox.Text = (string?)branch?["address"] ?? "";
        var main = (bool?)branch?["isDefault"] == true;
        var open = new SwitchRow(GridKit.T("br.isOpen"), GridKit.T("br.closeHint"), (bool?)branch?["active"] != false);
        var notice = AccKit.Problem();
        // Declared first so the click handler can disable the very button it is attached to.
        Button save = null!;
        save = AccKit.Wide(GridKit.Primary("Icon.Save", branch is null ? GridKit.T("br.add") : GridKit.T("st.save"), async () =>
        {
            AccKit.Say(notice, null);
            // The name is checked after trimming, so " A " becomes "A", has length 1, and is
            // refused.
            if (nameBox.Text.Trim().Length < 2) { AccKit.Say(notice, GridKit.T("br.err.name")); return; }

            // Disabled while the request runs. It is re-enabled only on failure, because a
            // successful save leads to Load, which builds a new form.
            save.IsEnabled = false;
            try
            {
                var address = addressBox.Text.Trim();
                if (branch is null)
                    await _api.Post("/branches", new JsonObject
                    {
                        ["name"] = nameBox.Text.Trim(),
                        ["address"] = address.Length > 0 ? address : null,
                    });
                else
                {
                    var body = new JsonObject
                    {
                        ["name"] = nameBox.Text.Trim(),
                        ["address"] = address.Length > 0 ? address : null,
                    };
                    // The main branch cannot be paused, so do not send it.
                    if (!main) body["active"] = open.On;
                    await _api.Patch($"/branches/{(string)branch["id"]!}", body);
                }
                ListPage.Say(_said, GridKit.T(branch is null ? "br.added" : "br.saved", ("name", nameBox.Text.Trim())));
                // Clears the selection so the reloaded pane is the add form again.
                _picked = null;
                await Load();
            }
            catch (Exception ex) when (AccKit.Expected(ex))
            {
                AccKit.Say(notice, AccKit.Refusal(ex));
                save.IsEnabled = true;
            }
        }));

        var rows = new List<UIElement>
        {
            AccKit.Field(GridKit.T("br.name"), nameBox),
            AccKit.Field(GridKit.T("br.address"), addressBox),
        };
        // The open switch appears only for an existing branch that is not the main one; a new
        // branch gets none.
        if (branch is not null && !main) rows.Add(open);
        if (main) rows.Add(Hint(GridKit.T("br.mainHint")));
        rows.Add(notice);
        rows.Add(save);
        if (branch is not null)
        {
            // Cancel appears only when editing; it drops the selection and shows the add form.
            var drop = AccKit.Wide(GridKit.Outline("Icon.X", GridKit.T("ct.cancel"), () => { _picked = null; Render(); }, 28));
            drop.Margin = new(0, 6, 0, 0);
            rows.Add(drop);
        }
        return AccKit.Pane(branch is null ? GridKit.T("br.add") : (string?)branch["name"] ?? "", rows.ToArray());
    }

    /// <summary>A note under the fields, in the secondary colour.</summary>
    internal static TextBlock Hint(string text)
    {
        var box = GridKit.Words(text, 12, GridKit.B("Ink2"));
        box.TextWrapping = TextWrapping.Wrap;
        box.Margin = new(0, 0, 0, 8);
        return box;
    }

    async void OnLoaded(object? _, RoutedEventArgs __) => await Load();
}
