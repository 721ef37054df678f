/*
 * Builds the sync and backup settings screen. The constructor builds the layout once, then
 * refreshes the offline outbox section whenever the shell reports an offline change, and fetches
 * the device list only for users with the business.view permission. The outbox section exists only
 * when the API's server is an OfflineServer. In direct mode there is no outbox section. It lists
 * drafts read from the local outbox, offers an immediate sync, and lets the user discard refused
 * drafts. Owners also get a backup download button whose result text goes into a shared status
 * line.
 */
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Pelvolio.Desktop.Offline;
using Microsoft.Data.Sqlite;
using ZenroZo.Application;
using ZenroZo.Desktop.Accounts;
using ZenroZo.Desktop.Bills;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Shell;
using ZenroZo.Desktop.Ui;
using ZenroZo.Infrastructure.Offline;

namespace ZenroZo.Desktop.Settings;

/// <summary>مزامنة والنسخ الاحتياطي — كل الأجهزة: أين آخر نسخة، وأجهزة تقول متى جاءت آخر مزامنة، ونسخة فورية</summary>
public sealed partial class SyncBackupView : UserControl
{
    /// <summary>
    /// Seven columns, one for each header of the device table built in Build: row number, device,
    /// kind, user, branch, last sync and bills.
    /// </summary>
    private static readonly GridLength[] Cols =
    [
        new(32), new(0.26, GridUnitType.Star), new(0.14, GridUnitType.Star), new(0.18, GridUnitType.Star),
        new(0.16, GridUnitType.Star), new(0.16, GridUnitType.Star), new(64)
    ];

    private readonly ShellView _shell;
    private readonly ShopServer _api;
    /// <summary>
    /// Created only in Here, so it stays null in direct mode; SendNow checks it before use.
    /// </summary>
    private Button? _sendNow;
    /// <summary>
    /// Created only when Build runs for an owner who has business.view.
    /// </summary>
    private Button? _download;
    /// <summary>
    /// Device rows area; Load clears and refills it.
    /// </summary>
    private readonly StackPanel _rows = new();

    /// <summary>
    /// Status line under the download button. It stays hidden until Tell makes it visible.
    /// </summary>
    private readonly TextBlock _said = new()
    {
        FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed
    };

    /// <summary>
    /// Returns the chosen save path, or null when the dialog is cancelled. The default shows an
    /// .xlsx save dialog; assigning another function changes how the path is picked.
    /// </summary>
    public Func<string, string?> SaveTo { get; set; } = name =>
    {
        var d = new Microsoft.Win32.SaveFileDialog { FileName = name, Filter = "Excel (*.xlsx)|*.xlsx", DefaultExt = ".xlsx" };
        return d.ShowDialog() == true ? d.FileName : null;
    };

    /// <summary>
    /// Build runs once here. ShowHere runs now and again on every Loaded, so the outbox is current
    /// each time the view is shown.
    /// </summary>
    public SyncBackupView(ShellView shell)
    {
        _shell = shell;
        _api = shell.Api;
        Content = Build();
        ShowHere();
        // Subscribing on Loaded and unsubscribing on Unloaded keeps the pair balanced when the
        // control is removed and re-added.
        Loaded += async (_, _) =>
        {
            _shell.OfflineChanged += ShowHere;
            ShowHere();
            // Device loading needs the same permission that Build uses to decide whether the
            // device table exists.
            if (_shell.Info?.Can("business.view") == true)
            {
                await Load();
            }
        };
        Unloaded += (_, _) => _shell.OfflineChanged -= ShowHere;
    }

    /// <summary>خادم الأوفلاين إن كان فعّالاً (وإلا فالوضع المباشر لا مزامنة له)</summary>
    private OfflineServer? Offline => _api.Server as OfflineServer;

    /// <summary>
    /// An exact string match; any other role, or no Info at all, counts as not owner.
    /// </summary>
    private bool Owner => _shell.Info?.Role == "owner";

    /// <summary>
    /// Without business.view the result is a no-access card in direct mode, or only the offline
    /// section in offline mode. The devices, backup and restore parts are then never built.
    /// </summary>
    private UIElement Build()
    {
        // Called before the permission check, so the offline section is available even to users
        // who cannot view the business.
        var here = Offline is null ? null : Here();
        var title = GridKit.Words(GridKit.T("st.sync"), 15, GridKit.B("Ink"), FontWeights.Bold);
        title.Margin = new Thickness(0, 0, 0, 8);
        if (_shell.Info?.Can("business.view") != true)
        {
            return here is null
                ? GridKit.Card(
                    GridKit.Words(GridKit.T("rp.noAccess"), 13, GridKit.B("Ink2")),
                    new Thickness(14))
                : ListPage.Screen(title,
                    new ScrollViewer { Content = here, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false });
        }

        var devices = SettingsKit.Table(Cols,
            ["#", GridKit.T("sb.device"), GridKit.T("sb.kind"), GridKit.T("sb.who"), GridKit.T("inv.branch"),
                GridKit.T("sb.last"), GridKit.T("sb.bills")], [6], _rows);
        devices.MaxHeight = 260;
        var devicesSection = SettingsKit.Section(GridKit.T("sb.devices"), GridKit.T("sb.devicesHint"), devices);

        UIElement actions;
        // Only owners get the download button and status line; everyone else sees a hint in the
        // same slot.
        if (Owner)
        {
            _download = GridKit.Primary("Icon.Download", GridKit.T("sb.download"), () => _ = Backup());
            _download.HorizontalAlignment = HorizontalAlignment.Left;
            actions = new StackPanel { Children = { _download, _said } };
        }
        else
        {
            actions = BranchesView.Hint(GridKit.T("sb.ownerOnly"));
        }
        var import = GridKit.Outline("Icon.DatabaseBackup", GridKit.T("sb.import"),
            () => _shell.Navigate("/import"), 28);
        import.HorizontalAlignment = HorizontalAlignment.Left;

        // Gives the first two cards a right gap of 8 and the last card none, so the three equal
        // cells of the grid are spaced evenly.
        static Border Box(Border b, double right)
        {
            b.Margin = new Thickness(0, 0, right, 0);
            return b;
        }

        var archives = new UniformGrid { Rows = 1, Columns = 3 };
        archives.Children.Add(Box(SettingsKit.Section(GridKit.T("sb.backup"), GridKit.T("sb.backupHint"), actions), 8));
        archives.Children.Add(Box(SettingsKit.Section(GridKit.T("sb.auto"), null,
            Said("Icon.Cloud", GridKit.T("sb.autoHint"))), 8));
        archives.Children.Add(Box(SettingsKit.Section(GridKit.T("sb.restore"), null,
            Said("Icon.ArchiveRestore", GridKit.T("sb.restoreHint")), import), 0));

        var stack = new StackPanel();
        if (here is not null)
        {
            stack.Children.Add(here);
        }
        stack.Children.Add(devicesSection);
        stack.Children.Add(archives);
        return ListPage.Screen(title,
            new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false });
    }

    // ── الأوفلاين: هنا مسودات لم تصل بعد (مكانها هنا لا على الأجهزة) ──

    private static readonly GridLength[] HereCols =
    [
        new(32), new(0.22, GridUnitType.Star), new(0.18, GridUnitType.Star), new(0.44, GridUnitType.Star), new(124)
    ];

    private readonly TextBlock _hereState = new()
    {
        FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
    };

    private readonly StackPanel _hereRows = new();

    /// <summary>
    /// Builds the outbox section with five headers that match HereCols. The last header is empty
    /// because that column holds the remove button.
    /// </summary>
    private Border Here()
    {
        _sendNow = GridKit.Outline("Icon.Upload", GridKit.T("ol.sendNow"), () => _ = SendNow(), 28);
        _sendNow.HorizontalAlignment = HorizontalAlignment.Left;
        _sendNow.Margin = new Thickness(0, 0, 0, 8);
        var table = SettingsKit.Table(HereCols,
            ["#", GridKit.T("ol.bill"), GridKit.T("ol.made"), GridKit.T("ol.status"), ""], [], _hereRows);
        table.MaxHeight = 260;
        return SettingsKit.Section(GridKit.T("ol.here"), GridKit.T("ol.hereHint"), _hereState, _sendNow, table);
    }

    /// <summary>
    /// Status checks follow a fixed priority: not ready, then offline, then pending, then online.
    /// For example, a ready, online state with Pending = 3 gives the waiting text with n = 3. The
    /// last-sync time and a non-empty error are appended after it.
    /// </summary>
    public static string HereState(OfflineState s)
    {
        var state = !s.Ready ? GridKit.T("ol.notReady")
            : !s.Online ? GridKit.T("ol.stateOffline")
            : s.Pending > 0 ? GridKit.T("ol.stateWaiting", ("n", s.Pending))
            : GridKit.T("ol.stateOnline");
        if (s.LastSync is { } at)
        {
            // The time is turned into a UTC round-trip string inside a JsonValue, so ListPage.When
            // formats it the same way as server JSON dates.
            state += " " + GridKit.T("ol.lastSync", ("t", ListPage.When(JsonValue.Create(at.UtcDateTime.ToString("o", CultureInfo.InvariantCulture)))));
        }
        if (s.Error is { Length: > 0 } error)
        {
            state += " " + GridKit.T("ol.lastError", ("why", error));
        }
        return state;
    }

    /// <summary>
    /// Fully rebuilds the outbox rows on every call, so calling it repeatedly does not duplicate
    /// rows.
    /// </summary>
    private void ShowHere()
    {
        if (Offline is not { } s)
        {
            return;
        }
        var state = s.Sync.State;
        _hereState.Text = HereState(state);
        // The darker Ink brush marks states that need attention: any failed draft or being
        // offline.
        _hereState.Foreground = state.Failed > 0 || !state.Online
            ? GridKit.B("Ink") : GridKit.B("Ink2");
        List<OutboxRow> rows;
        // A SQLite or IO failure while reading the outbox is shown as an empty list, which falls
        // through to the "none" row below.
        try
        {
            rows = s.Sync.Shop.Outbox();
        }
        catch (Exception e) when (e is SqliteException or IOException)
        {
            rows = [];
        }
        _hereRows.Children.Clear();
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // Only rows with status "failed" are shown as refused and get a remove button. Every
            // other status shows the waiting text.
            var refused = row.Status == "failed";
            var g = GridKit.RowGrid(HereCols);
            g.Children.Add(ListPage.Text((i + 1).ToString(CultureInfo.InvariantCulture), 0, HereCols.Length, GridKit.B("Ink2")));
            g.Children.Add(ListPage.Text(row.Label, 1, HereCols.Length, null, FontWeights.SemiBold, wrap: true));
            g.Children.Add(ListPage.Text(ListPage.When(JsonValue.Create(row.CreatedAt)), 2, HereCols.Length));
            g.Children.Add(ListPage.Text(
                refused ? GridKit.T("ol.refused", ("why", row.Error ?? "")) : GridKit.T("ol.waiting"),
                3, HereCols.Length, refused ? GridKit.B("Danger") : GridKit.B("Ink2"),
                refused ? FontWeights.SemiBold : null, wrap: true));
            if (refused)
            {
                var remove = GridKit.Outline("Icon.Trash2", GridKit.T("ol.remove"),
                    () => Remove(row), 24);
                remove.Margin = new Thickness(6, 2, 6, 2);
                Grid.SetColumn(remove, 4);
                g.Children.Add(remove);
            }
            _hereRows.Children.Add(new Border { Child = g, BorderBrush = GridKit.GridLine, BorderThickness = new Thickness(0, 0, 0, 1) });
        }
        // The placeholder is added only after the loop, so an empty outbox still shows one row.
        if (rows.Count == 0)
        {
            _hereRows.Children.Add(GridKit.Empty(GridKit.T("ol.none")));
        }
    }

    /// <summary>
    /// The button stays disabled while the sync runs, which blocks overlapping runs started from
    /// this button.
    /// </summary>
    private async Task SendNow()
    {
        if (Offline is not { } s || _sendNow is null)
        {
            return;
        }
        _sendNow.IsEnabled = false;
        try
        {
            await s.Sync.Run(true);
        }
        finally
        {
            // Runs in finally, so the button is re-enabled and the list refreshed even when the
            // sync throws.
            _sendNow.IsEnabled = true;
            ShowHere();
        }
    }

    /// <summary>
    /// When set, its answer replaces the message box; when null, the OK/Cancel warning box decides.
    /// </summary>
    public Func<string, bool>? ConfirmRemove { get; set; }

    private void Remove(OutboxRow row)
    {
        if (Offline is not { } s)
        {
            return;
        }
        var ask = GridKit.T("ol.removeAsk", ("no", row.Label), ("why", row.Error ?? ""));
        var sure = ConfirmRemove?.Invoke(ask)
            ?? MessageBox.Show(Window.GetWindow(this), ask,
                GridKit.T("ol.remove"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;
        if (!sure)
        {
            return;
        }
        // Recount comes after Discard and before ShowHere, so the pending and failed counts in the
        // status text already reflect the removed draft.
        s.Sync.Shop.Discard(row.Id);
        s.Sync.Recount();
        ShowHere();
    }

    /// <summary>خانة بأيقونة ونص</summary>
    private static DockPanel Said(string icon, string text)
    {
        var panel = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        panel.Children.Add(GridKit.Docked(new Icon { Data = GridKit.Shape(icon), Size = 18, Foreground = GridKit.B("Sales"), VerticalAlignment = VerticalAlignment.Top },
            Dock.Left, new Thickness(0, 0, 8, 0)));
        var words = GridKit.Words(text, 12.5, GridKit.B("Ink2"));
        words.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(words);
        return panel;
    }

    /// <summary>
    /// Any error that AccKit.Expected accepts leaves items null, and the table then shows a single
    /// failure row instead of devices.
    /// </summary>
    private async Task Load()
    {
        List<JsonNode>? items = null;
        try
        {
            items = ListPage.Items(await _api.Get("/sync/devices"));
        }
        catch (Exception e) when (AccKit.Expected(e))
        {
            items = null;
        }
        _rows.Children.Clear();
        if (items is null)
        {
            _rows.Children.Add(GridKit.Empty(GridKit.T("rp.failed")));
            return;
        }
        for (var i = 0; i < items.Count; i++)
        {
            var row = items[i];
            var g = GridKit.RowGrid(Cols);
            g.Children.Add(ListPage.Text((i + 1).ToString(CultureInfo.InvariantCulture), 0, Cols.Length, GridKit.B("Ink2")));
            g.Children.Add(ListPage.Text((string?)row["name"] ?? "", 1, Cols.Length, null, FontWeights.SemiBold, wrap: true));
            g.Children.Add(ListPage.Text((string?)row["kind"] ?? "", 2, Cols.Length));
            // Empty or missing user and branch values show as an em dash; a missing lastSyncAt
            // shows the "never" text.
            g.Children.Add(ListPage.Text((string?)row["userName"] is { Length: > 0 } u ? u : "—", 3, Cols.Length));
            g.Children.Add(ListPage.Text((string?)row["branch"] is { Length: > 0 } b ? b : "—", 4, Cols.Length));
            g.Children.Add(ListPage.Text(row["lastSyncAt"] is { } last ? ListPage.When(last) : GridKit.T("sb.never"), 5, Cols.Length));
            g.Children.Add(ListPage.Text(GridKit.Count(Js.Whole(row["bills"])), 6, Cols.Length, null, null, true));
            _rows.Children.Add(new Border { Child = g, BorderBrush = GridKit.GridLine, BorderThickness = new Thickness(0, 0, 0, 1) });
        }
        // An empty device list gets its own placeholder, distinct from the failure row above.
        if (items.Count == 0)
        {
            _rows.Children.Add(GridKit.Empty(GridKit.T("sb.noDevices")));
        }
    }

    /// <summary>
    /// Success text gets a check mark and the Sales brush; failure text gets a fixed red. Either
    /// way the status line becomes visible.
    /// </summary>
    private void Tell(string text, bool good)
    {
        _said.Text = good ? "✓ " + text : text;
        _said.Foreground = good ? GridKit.B("Sales") : GridKit.Hex("#b3261e");
        _said.Visibility = Visibility.Visible;
    }
}
