/*
 * Shows and edits the business's members. On load it fetches the session, which gives the branches
 * and the plan's staff limit, and then the member list. It then draws a header that sets the
 * active-member count against that limit, a numbered table of active members, a legend of what
 * each role allows, and a side pane. The side pane shows an add form, an edit form for the picked
 * row, or a read-only notice, depending on `member.manage` and `_picked`. Every successful add,
 * role change or removal calls Load again, which redraws header, rows and pane from fresh data.
 */
using System.Text.Json.Nodes;
using System.Windows.Controls;
using ZenroZo.Application;
using ZenroZo.Desktop.Accounts;
using ZenroZo.Desktop.Bills;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Shell;
using static ZenroZo.Desktop.Items.GridKit;

namespace ZenroZo.Desktop.Settings;

// Who works in this business (the `member` table).
public sealed class StaffView : UserControl
{
    private readonly ShellView _shell;
    private readonly ShopServer _api;

    /// <summary>
    /// Created once in the constructor so Build can place them before any data arrives; later
    /// renders only replace their Content.
    /// </summary>
    private readonly ContentControl _head, _said, _side;
    private readonly StackPanel _rows;

    /// <summary>
    /// Stays null until the first successful fetch; while null, the header stats show no value and
    /// Active is empty.
    /// </summary>
    private List<JsonNode> _members;
    private List<JsonNode> _branches;
    /// <summary>
    /// The plan's staff limit as raw JSON; anything that is not a number is treated as no limit.
    /// </summary>
    private JsonNode _limit;
    /// <summary>
    /// Id of the selected member row; null means the side pane offers the add form.
    /// </summary>
    private string _picked;

    // Which `role` is needed to do this. The whole screen needs `member.view`;
    // everything that writes, `member.manage`.
    private bool CanManage => _shell.Info?.Can("member.manage") == true;

    /// <summary>
    /// Asked before removing someone; it can be replaced, and the default is a Yes/No warning box
    /// whose Yes counts as consent.
    /// </summary>
    public System.Func<string, bool> Confirm { get; set; } = q =>
        System.Windows.MessageBox.Show(q, T("st.staff"),
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes;

    public StaffView(ShellView shell, ShopServer api)
    {
        _shell = shell;
        _api = api;

        _head = new ContentControl(); _said = new ContentControl(); _side = new ContentControl();
        _rows = new StackPanel();

        Content = Build();
        // Each Loaded event starts a fresh fetch of session and members.
        Loaded += async (_, _) => await Load();
    }

    private System.Windows.UIElement Build()
    {
        // Without `member.view` the whole screen is a single no-access card, with no header, table
        // or side pane.
        if (_shell.Info?.Can("member.view") != true)
            return GridKit.Card(GridKit.Words(GridKit.T("rp.noAccess"), 13, GridKit.B("Ink2")), new System.Windows.Thickness(14));
        // Drawn before any data exists, so the header stats start out empty.
        RenderHead();

        var table = SettingsKit.Table(Cols,
            ["#", T("stf.name"), T("stf.mobile"), T("stf.role"), T("stf.branches")], new(), _rows);

        // What each role is allowed to do, stated once.
        var roles = new System.Windows.Controls.Primitives.UniformGrid
        { Rows = 1, Columns = SettingsRules.StaffRoles.Length };
        foreach (var r in SettingsRules.StaffRoles)
        {
            var s = new StackPanel();
            var title = GridKit.Words($"{T("stf.role." + r)} · {T("stf.nAllowed", ("n", SettingsRules.RoleAllowed[r]))}",
                12.5, GridKit.B("Ink"), System.Windows.FontWeights.SemiBold);
            title.TextWrapping = System.Windows.TextWrapping.Wrap;
            s.Children.Add(title);
            var hint = GridKit.Words(T("stf.roleHint." + r), 12, GridKit.B("Ink2"));
            hint.TextWrapping = System.Windows.TextWrapping.Wrap;
            s.Children.Add(hint);
            roles.Children.Add(new System.Windows.Controls.Border
            {
                Child = s, Background = GridKit.B("Paper"), CornerRadius = new(8),
                Padding = new(10, 6, 10, 8),
                Margin = new(0, 0, r == SettingsRules.StaffRoles[^1] ? 0 : 8, 0),
            });
        }
        var legend = SettingsKit.Section(T("stf.whatRoles"), null, roles);
        legend.Margin = new(0, 8, 0, 0);

        var col = new System.Windows.Controls.DockPanel();
        // The legend is docked to the bottom before the table is added, so the table, as the last
        // child, fills the remaining height.
        col.Children.Add(GridKit.Docked(legend, System.Windows.Controls.Dock.Bottom));
        col.Children.Add(table);

        return ListPage.Screen(_head, _said, ListPage.Body(col, _side, 320));
    }

    /// <summary>
    /// Only members whose status is exactly "active" count, both for the rows and for the people
    /// stat.
    /// </summary>
    private List<JsonNode> Active => _members?.Where(m => (string)m["status"] == "active").ToList() ?? [];

    // How many seats this plan holds — so the owner sees the room left, not only
    // the refusal when they run out.
    private void RenderHead()
    {
        // For example, `{"staff": 5}` gives "5"; a missing, null or non-numeric limit shows the
        // no-limit text.
        var limit = _limit != null && _limit.GetValueKind() == System.Text.Json.JsonValueKind.Number
            ? Js.Whole(_limit).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : T("br.noLimit");

        _head.Content = ListPage.Header(T("st.staff"),
            [
                GridKit.Stat("Icon.Users", T("stf.people"), _members == null ? null : Active.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), false, null, true),
                GridKit.Stat("Icon.Users", T("stf.limit"),  _members == null ? null : limit,          false, null, true),
            ]
        , CanManage ? GridKit.Primary("Icon.UserPlus", T("stf.add"), () => { _picked = null; Render(); }) : null);
    }

    private async System.Threading.Tasks.Task Load()
    {
        try
        {
            // The empty path returns the session object that carries the branches and the plan.
            var session = await _api.Get("");
            _branches = session["branches"]?.AsArray().Select(n => n).ToList() ?? [];
            _limit = session["plan"]?["limits"]?["staff"];

            var members = await _api.Get("/members");
            _members = ListPage.Items(members);
        }
        catch (System.Exception ex) when (Accounts.AccKit.Expected(ex))
        {
            ListPage.Say(_said, T("rp.failed"));
        }
        RenderHead();
        Render();
    }

    private void Render()
    {
        _rows.Children.Clear();
        int n = 0;
        foreach (var m in Active)
        {
            var id = (string)m["id"];
            var role = (string)m["role"] ?? "";
            var line = GridKit.RowGrid(Cols);

            // Only an explicit `allBranches` of false lists branches. With branches North (b1) and
            // South (b2) and `branchIds` `["b2"]`, it shows "South". If no ids match it shows "—";
            // a missing or true flag shows the all-branches text.
            var branchText = (bool?)m["allBranches"] == false
                ? (string.Join(", ", _branches.Where(b => m["branchIds"]?.AsArray()
                        .Any(x => (string)x == (string)b["id"]) == true)
                    .Select(b => (string)b["name"])) is { Length: > 0 } names ? names : "—")
                : T("stf.allBranches");

            // Numbering counts only the active rows shown, starting at 1.
            line.Children.Add(ListPage.Text((++n).ToString(System.Globalization.CultureInfo.InvariantCulture), 0, Cols.Length, GridKit.B("Ink2")));
            line.Children.Add(ListPage.Text((string)m["name"] is { Length: >0 } nm ? nm : "—", 1, Cols.Length, null, System.Windows.FontWeights.SemiBold));
            line.Children.Add(ListPage.Text((string)m["phone"] ?? "", 2, Cols.Length));
            // A trailing asterisk marks a member with custom access on top of their role.
            line.Children.Add(ListPage.Text(T("stf.role." + role) + ((bool?)m["customAccess"] == true ? " *" : ""), 3, Cols.Length));
            line.Children.Add(ListPage.Text(branchText, 4, Cols.Length, GridKit.B("Ink2"), null, false, true));

            var who = Who(m);
            _rows.Children.Add(GridKit.Line(line, id == _picked, $"{T("stf.name")}: {who}",
                () => { if (role == "owner") return; _picked = id; Render(); }));
        }

        // If the picked id is no longer among the active members, for example after a removal, the
        // add form is shown instead.
        _side.Content = CanManage
            ? (Active.FirstOrDefault(m => (string)m["id"] == _picked) is { } sel ? Edit(sel) : Add())
            : SettingsKit.LookOnly();
    }

    /// <summary>
    /// Falls back to the phone when the name is empty, and to an empty string when both are
    /// missing.
    /// </summary>
    private static string Who(JsonNode m) => (string)m["name"] is { Length: >0 } n ? n : (string)m["phone"] ?? "";

    private System.Windows.Controls.ComboBox Roles(string on) => AccKit.Combo(T("stf.role"),
        [.. SettingsRules.StaffRoles.Select(r => (r, T("stf.role." + r)))], on);

    private System.Windows.Controls.Border Add()
    {
        var phone = AccKit.Box(T("stf.mobile"), 14);
        var name  = AccKit.Box(T("stf.nameOptional"), 80);
        var role  = Roles("cashier");
        var problem = AccKit.Problem();

        System.Windows.Controls.Button save = null!;
        save = AccKit.Wide(GridKit.Primary("Icon.UserPlus", T("stf.add"), async () =>
        {
            AccKit.Say(problem, null);
            // The phone is normalised first and then matched against the mobile pattern. A name is
            // optional, but a given one must be at least two characters after trimming.
            var mob = SettingsRules.Mobile(phone.Text);
            if (!SettingsRules.MobileRe.IsMatch(mob)) { AccKit.Say(problem, T("stf.err.phone")); return; }
            if (name.Text.Trim().Length is > 0 and < 2) { AccKit.Say(problem, T("stf.err.name")); return; }
            // The button stays disabled after success, because Load replaces this pane; it is
            // re-enabled only after an expected failure.
            save.IsEnabled = false;
            try
            {
                var b = new JsonObject { ["phone"] = mob, ["role"] = AccKit.Picked(role) };
                // A blank name is left out of the body rather than sent empty.
                if (name.Text.Trim().Length > 0) b["name"] = name.Text.Trim();
                // A fresh GUID string is passed with every attempt.
                await _api.Post("/members", b, Guid.NewGuid().ToString());
                ListPage.Say(_said, T("stf.added", ("who", name.Text.Trim().Length > 0 ? name.Text.Trim() : mob),
                                                  ("role", T("stf.role." + AccKit.Picked(role)))));
                await Load();
            }
            catch (System.Exception ex) when (Accounts.AccKit.Expected(ex)) { AccKit.Say(problem, AccKit.Refusal(ex)); save.IsEnabled = true; }
        }));

        return AccKit.Pane(T("stf.add"),
            AccKit.Field(T("stf.mobile"), phone),
            AccKit.Field(T("stf.nameOptional"), name),
            AccKit.Field(T("stf.role"), role),
            BranchesView.Hint(T("stf.addHint")),
            problem, save);
    }

    // The role only — belonging stays where the branch screen put it, so there
    // is one place to change where a person works, not two that disagree.
    private System.Windows.Controls.Border Edit(JsonNode m)
    {
        var who = Who(m);
        var id = (string)m["id"];
        // A member with no role is treated as cashier, both for the preselected choice and for the
        // unchanged check.
        var was = (string)m["role"] ?? "cashier";
        var role = Roles(was);
        var problem = AccKit.Problem();

        System.Windows.Controls.Button save = null!;
        save = AccKit.Wide(GridKit.Primary("Icon.Save", T("st.save"), async () =>
        {
            AccKit.Say(problem, null);
            // If the role is unchanged, nothing is sent and the form stays as it is.
            if (AccKit.Picked(role) == was) return;
            save.IsEnabled = false;
            try
            {
                await _api.Patch($"/members/{id}", new JsonObject { ["role"] = AccKit.Picked(role) });
                ListPage.Say(_said, T("stf.saved", ("who", who), ("role", T("stf.role." + AccKit.Picked(role)))));
                // Clearing the selection before reloading returns the pane to the add form.
                _picked = null;
                await Load();
            }
            catch (System.Exception ex) when (Accounts.AccKit.Expected(ex)) { AccKit.Say(problem, AccKit.Refusal(ex)); save.IsEnabled = true; }
        }));

        // Removing is a real act, not a mis-click — so it asks, and softly in colour.
        var remove = AccKit.Wide(GridKit.Outline("Icon.Trash2", T("stf.remove"), async () =>
        {
            // Declining the prompt leaves everything untouched.
            if (!Confirm(T("stf.removeAsk", ("who", who)))) return;
            try
            {
                await _api.Delete($"/members/{id}");
                ListPage.Say(_said, T("stf.removed", ("who", who)));
                _picked = null;
                await Load();
            }
            catch (System.Exception ex) when (Accounts.AccKit.Expected(ex)) { AccKit.Say(problem, AccKit.Refusal(ex)); }
        }, 28));
        remove.Margin = new(0, 6, 0, 0);

        var fields = new List<System.Windows.UIElement>
        {
            BranchesView.Hint((string)m["phone"] ?? ""),
            AccKit.Field(T("stf.role"), role),
        };
        // Members with custom access get an amber note, since a role change alone does not
        // describe what they can do.
        if ((bool?)m["customAccess"] == true)
        {
            var custom = BranchesView.Hint(T("stf.custom"));
            custom.Foreground = GridKit.Amber;
            fields.Add(custom);
        }
        fields.AddRange(new System.Windows.UIElement[] { problem, save, remove });

        return AccKit.Pane(who, fields.ToArray());
    }

    /// <summary>
    /// The first column is a fixed 32 units for the row number; name, mobile, role and branches
    /// share the rest in the ratio 34:24:18:24.
    /// </summary>
    private static readonly System.Windows.GridLength[] Cols =
    [
        new(32), new(34, System.Windows.GridUnitType.Star), new(24, System.Windows.GridUnitType.Star),
        new(18, System.Windows.GridUnitType.Star), new(24, System.Windows.GridUnitType.Star),
    ];
}
