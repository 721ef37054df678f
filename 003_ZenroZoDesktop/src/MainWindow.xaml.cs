using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Pelvolio.Desktop.Offline;
using Pelvolio.Desktop.Shell;
using ZenroZo.Application;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Shell;
using ZenroZo.Infrastructure;
using ZenroZo.Desktop.Update;
using ZenroZo.Infrastructure.Offline;

namespace ZenroZo.Desktop;

// The one window: the sign-in first, then the shop.
public partial class MainWindow : Window
{
    /// <summary>
    /// One client for the whole process, shared by every window; a call that takes longer than 20
    /// seconds fails rather than hanging the sign-in or a sync.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(20),
    };

    // The server's address.
    private readonly Uri _server;

    // The link to the server, and sign-in to it.
    private readonly PelvolioApi _api;

    // The shop that stays on this PC.
    private readonly ShopOnThisPc _here;

    // The shell, once a shop is chosen.
    private ShellView? _shell;

    // The shop that was chosen.
    private ShopSession? _session;

    // Keeps this PC's copy and the server together. None without a copy.
    private OfflineSync? _sync;

    /// <summary>
    /// Language and other choices live in one file on this PC, read once per window.
    /// </summary>
    private readonly Prefs _prefs = new(Prefs.DefaultFile);

    // The first page has drawn — the loading screen can fade.
    public bool IsReady { get; private set; }

    /// <summary>
    /// Raised once, when the first real page is shown.
    /// </summary>
    public event Action? Ready;

    private void MarkReady()
    {
        // Each page shown calls this; only the first counts.
        if (IsReady)
        {
            return;
        }

        IsReady = true;
        Ready?.Invoke();
    }

    // Opens for real work — not full screen, but the whole space.
    public MainWindow(Uri server)
    {
        InitializeComponent();
        {
            var area = SystemParameters.WorkArea;
            // The normal size is set before the window is maximised, so restoring it lands inside
            // the work area rather than at a default size.
            var normal = WindowPlacement.Normal(area);
            Left = normal.X;
            Top = normal.Y;
            Width = normal.Width;
            Height = normal.Height;
        }
        // Applied once the window handle exists.
        SourceInitialized += (_, _) => FramelessWindow.KeepOffTheTaskbar(this);
        SizeChanged += (_, _) => FitContent();
        LocationChanged += (_, _) => FitContent();
        StateChanged += (_, _) => FitContent();
        WindowState = WindowState.Maximized;
        _server = server;
        _api = new PelvolioApi(Http, server, LoginStore.For(server));
        _here = ShopOnThisPc.For(server);
        Texts.Hindi = Texts.HindiFor(_prefs.Lang);
        // Sign-out can be raised off the UI thread, so the page change is marshalled back to it.
        // Sync stops before the session is cleared so no sync runs without a shop.
        _api.LoggedOut += () => Dispatcher.BeginInvoke(() =>
        {
            StopSync();
            _session = null;
            // Back to the sign-in page, with the words why.
            ShowLogin(Items.GridKit.T("login.ended"));
        });
        // A stored sign-in skips the login page and opens straight away behind a loading screen.
        if (_api.SignedIn)
        {
            ShowLoading();
            _ = Open(null);
        }
        else
        {
            ShowLogin();
        }
    }

    // A maximised window overhangs every edge of the work area.
    // Keep the content inside it.
    private void FitContent()
    {
        Root.Margin = FramelessWindow.MaximizedOverhang(this);
    }

    // The link to ask for help.
    public static Uri HelpUrl(Uri server)
    {
        // Running from source the site in the browser is the dev server —
        // the one to work in. Anything else is the site itself.
        return server.IsLoopback ? new Uri("http://localhost:3001/contact/") : new Uri("https://pharmacy-app.example/contact/");
    }

    // The sign-in page, with the words why it shows when there are any.
    private LoginView ShowLogin(string? said = null)
    {
        var login = new LoginView(_api, _server.IsLoopback);
        if (said is not null)
        {
            // Said only after the page has loaded, so the message has somewhere to show.
            login.Loaded += (_, _) => login.Say(said);
        }
        login.SignedIn = () => Open(login);
        Body.Content = login;
        MarkReady();
        return login;
    }

    // Where a sign-in becomes a shop: the pharmacy is read from the server (made from the store
    // form first when the account holds none), kept on this PC and opened. A stored sign-in that
    // cannot reach the server opens the kept shop from its copy, else the problem page; from the
    // sign-in page the failure goes back to that page, which says it.
    private async Task Open(LoginView? login)
    {
        ShopSession? session;
        try
        {
            session = await ShopSession.Load(_api);
        }
        catch (Exception e) when (login is null && e is ServerError or HttpRequestException or TaskCanceledException)
        {
            // A sign-in the server refused has already gone back to the sign-in page.
            if (!_api.SignedIn) return;
            if (KeptOffline() is { } kept) OpenShop(kept); else ShowProblem();
            return;
        }
        if (session is null)
        {
            (login ?? ShowLogin()).AskStore(async store =>
            {
                if (await ShopSession.Load(_api, store) is { } made) Keep(made);
            });
            return;
        }
        Keep(session);

        void Keep(ShopSession s)
        {
            try
            {
                _here.Keep(s);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Unkept, the shop only can't reopen without the server next time.
            }
            OpenShop(s);
        }
    }

    // The shop kept from its last sitting, when the copy can seal a sale
    // without the server. The database is opened where the fault would
    // show: a copy that cannot be read on this PC is not a copy.
    private ShopSession? KeptOffline()
    {
        try
        {
            var kept = _here.Kept();
            // The kept shop is offered only when its copy both exists and is ready; either failing
            // gives null.
            return kept is not null && _here.CanOpenOffline(kept) ? kept : null;
        }
        catch (Exception e) when (e is Microsoft.Data.Sqlite.SqliteException or IOException
            or InvalidOperationException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void OpenShop(ShopSession session)
    {
        // The previous shop's sync is stopped before another starts, so two never write to the
        // same copy.
        StopSync();
        _session = session;

        IServer link = _api;
        OfflineSync? sync = null;
        try
        {
            var data = _here.Copy(session);
            sync = new OfflineSync(data, _api);
            var offline = new OfflineServer(_api, new LocalShop(data), sync);
            // Each finished sync tells the offline link to keep all its batches.
            sync.Synced += () => offline.KeepAllBatches();
            link = offline;
        }
        catch (Exception e) when (e is Microsoft.Data.Sqlite.SqliteException or IOException
            or InvalidOperationException or UnauthorizedAccessException)
        {
            // Without the copy the shop is read from the server.
            sync = null;
        }

        Texts.Hindi = Texts.HindiFor(_prefs.Lang, session.PreferredLang);
        var api = new ShopServer(link, session.BusinessId);
        ShowShell(api, session, sync);
        // Without a copy there is nothing to watch or start.
        if (sync is null)
        {
            return;
        }

        // The copy's state is shown on the shell as it changes.
        sync.Changed += state => Dispatcher.BeginInvoke(() =>
        {
            if (_shell is not null)
            {
                _shell.Offline = state;
            }
        });
        // Kept only after the shell exists, so the first Changed event has a shell to update.
        _sync = sync;
        sync.Start();
    }

    // The window, on the shop that was chosen. Replaced by each redraw.
    private void ShowShell(ShopServer api, ShopSession session, OfflineSync? sync, string? path = null)
    {
        var shell = new ShellView(api, session, _prefs, HelpUrl(_server),
            () => _ = LogOut());
        // The redraw captures the same server, session and sync, so only the page is rebuilt and
        // the current path is carried over.
        shell.Redraw = () => ShowShell(api, session, sync, shell.CurrentPath);
        if (sync is not null)
        {
            shell.Offline = sync.State;
        }
        _shell = shell;
        Body.Content = shell;
        MarkReady();
        // A redraw opens on the page that was showing.
        if (path is { Length: > 0 } and not "/")
        {
            shell.Navigate(path);
        }
    }

    private void StopSync()
    {
        _sync?.Dispose();
        _sync = null;
    }

    // Signs out. The shop is not given up while a sale on this PC has not
    // reached the server; otherwise its copy and the kept shop leave this PC.
    private async Task LogOut()
    {
        // Falls back to the kept shop, so signing out from the problem page still checks and
        // clears that shop's unsent sales.
        var session = _session ?? _here.Kept();
        if (session is not null)
        {
            // The copy is given a while to get together with the server
            // before the shop is given up.
            var sync = _sync;
            if (sync is not null)
            {
                // Waits at most 15 seconds; a slow server does not hold the sign-out, and whatever
                // stays unsent is counted next.
                await Task.WhenAny(sync.Run(false), Task.Delay(TimeSpan.FromSeconds(15)));
            }

            // Given up with a sale that never reached the server would leave it
            // on this PC with no shop to send it with; say so instead, with the
            // count, and stay signed in.
            int waiting;
            try
            {
                waiting = _here.Waiting(session);
            }
            catch (Exception e) when (e is Microsoft.Data.Sqlite.SqliteException or IOException)
            {
                // A copy that cannot be read may still hold unsent sales, so it says why and stays
                // signed in with the copy kept.
                System.Windows.MessageBox.Show(this,
                    Items.GridKit.T("ol.lastError", ("why", e.Message)),
                    Items.GridKit.T("nav.logout"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (waiting > 0)
            {
                System.Windows.MessageBox.Show(this,
                    Items.GridKit.T("ol.logoutBlocked", ("n", waiting)),
                    Items.GridKit.T("nav.logout"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                // Stays signed in and keeps the copy.
                return;
            }
        }

        var running = _sync;
        if (running is not null)
        {
            // The connection checks stop with the shop given up.
            running.Dispose();
            // Waits up to 10 seconds for the running pass to finish before the copy file is
            // deleted.
            await Task.WhenAny(running.Current, Task.Delay(TimeSpan.FromSeconds(10)));
        }
        _sync = null;
        // The shop's page goes with it — what was on screen must not
        // show again under a later shop.
        Body.Content = null;
        // The server sign-out comes before the local files are removed.
        await _api.SignOut();
        try
        {
            _here.Forget(session);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The file stays on this PC; the next launch checks it again.
        }
        _session = null;
        _shell = null;
        ShowLogin();
    }

    protected override void OnClosed(EventArgs e)
    {
        // The copy stays on this PC for the next sitting — no farewell sync.
        _sync?.Dispose();
        base.OnClosed(e);
    }

    // While the sign-in is checked.
    private void ShowLoading()
    {
        // A 15-point line centred on the page.
        var logging = GridKit.Words(GridKit.T("login.opening"), 15, GridKit.B("Ink2"));
        logging.HorizontalAlignment = HorizontalAlignment.Center;
        logging.VerticalAlignment = VerticalAlignment.Center;
        Body.Content = new Grid { Background = GridKit.B("Paper"), Children = { logging } };
    }

    // The server has never been reached — a mistake, not a mood. The door
    // stays open: sign out, or try again once the network is there.
    private void ShowProblem()
    {
        var panel = new StackPanel { Width = 380 };
        panel.Children.Add(new Image
        {
            Source = Pictures.Art("company-stock"),
            Height = 140,
            Margin = new Thickness(0, 0, 0, 16),
        });
        var title = GridKit.Words(GridKit.T("login.noServerTitle"), 20, GridKit.B("Ink"), System.Windows.FontWeights.SemiBold);
        title.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(title);
        var message = GridKit.Words(GridKit.T("login.noServer"), 14, GridKit.B("Ink2"));
        message.TextWrapping = TextWrapping.Wrap;
        message.Margin = new Thickness(0, 6, 0, 18);
        panel.Children.Add(message);
        var retry = GridKit.Primary("Icon.RotateCw", GridKit.T("login.retry"), () =>
        {
            ShowLoading();
            _ = Open(null);
        });
        retry.HorizontalAlignment = HorizontalAlignment.Left;
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(retry);
        var signOut = GridKit.Outline("Icon.LogOut", GridKit.T("nav.logout"), () => _ = LogOut(), 28);
        signOut.Margin = new Thickness(10, 0, 0, 0);
        row.Children.Add(signOut);
        panel.Children.Add(row);
        Body.Content = new Grid
        {
            Background = GridKit.B("Paper"),
            Children =
            {
                new Border
                {
                    Child = panel,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };
        MarkReady();
    }
}
