using System.Diagnostics;
using System.Windows;

using ZenroZo.Desktop.Ui;
using ZenroZo.Desktop.Update;
using ZenroZo.Infrastructure;
using ZenroZo.Infrastructure.Update;

namespace ZenroZo.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Held for the whole run; releasing it in OnExit lets the next launch claim the single copy
    /// again.
    /// </summary>
    private SingleInstance? _single;

    public bool ScreensOnly { get; init; }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Screens-only runs skip the self-test, the crash hooks, the single-copy claim and the
        // splash entirely.
        if (ScreensOnly) { base.OnStartup(e); return; }
        // The test harness: a scenario named on the command line or in the environment.
        string? scenario = e.Args.FirstOrDefault(a => a.StartsWith("--selftest=", StringComparison.Ordinal))?["--selftest=".Length..].Trim('"')
                           ?? Environment.GetEnvironmentVariable("ZENROZO_SELFTEST");
        if (!string.IsNullOrEmpty(scenario))
        {
            // A self-test run never claims the single copy, so it can start beside a running till.
            base.OnStartup(e);
            SelfTest.Run(scenario, this);
            return;
        }
        // A mistake must not just vanish — and a background one means WPF has already ended the run.
        DispatcherUnhandledException += (_, x) => { CrashLog.Write(x.Exception); x.Handled = true; MessageBox.Show(MainWindow ?? new Window(), Texts.T("up.wrong"), "ZenroZo", MessageBoxButton.OK, MessageBoxImage.Warning); };
        // Only logged; by the time this fires the process is already ending.
        AppDomain.CurrentDomain.UnhandledException += (_, x) => { if (x.ExceptionObject is Exception ex) CrashLog.Write(ex); };
        // SetObserved stops an unobserved faulted task from escalating once it is reported.
        TaskScheduler.UnobservedTaskException += (_, x) => { CrashLog.Write(x.Exception); x.SetObserved(); };

        var server = Server.From(e.Args, Environment.GetEnvironmentVariable("ZENROZO_SERVER"));
        // Two tills would share the same shared database and the same sequential counters.
        _single = SingleInstance.Claim(server.IsLoopback);
        // Another copy already holds the claim; it has been asked to show itself, so this one
        // leaves quietly.
        if (_single is null) { Shutdown(); return; }

        base.OnStartup(e);
        Ui.DatePickerWords.Register();

        // Show the splash AT ONCE, before the heavy MainWindow constructor runs on the dispatcher
        // (the very work it exists to mask) — shown afterwards it could not appear until the
        // constructor returned, and every second of it would be spent staring at a frozen window
        // exactly like before. The splash closes only when the real app is ready (MainWindow.Ready);
        // an 8-second timer remains as a safety net in case that ever fails to fire.
        var splash = new Ui.SplashWindow();
        splash.Show();
        // The window NAVIGATES but shows nothing — it appears only once a login screen is in it,
        // so the splash is never replaced by a blank window and a person is never left at a blank
        // screen. See MainWindow.Ready.
        var window = new MainWindow(server);
        MainWindow = window;
        // Raised off the UI thread, so the window is touched only through the dispatcher.
        _single.ShowRequested += () => Dispatcher.Invoke(() =>
        {
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Maximized;
            window.Activate();
            // Flipping Topmost on and off lifts the window above others without leaving it pinned
            // on top.
            window.Topmost = true;
            window.Topmost = false;
            window.Focus();
        });

        bool shown = false;
        void Show()
        {
            // Show can be reached from both Ready and the 8-second timer; the flag makes the
            // second call a no-op.
            if (shown) return;
            shown = true;
            window.Show();
            window.Activate();
            splash.Close();

            // Only the real app finds updates — never a test on this machine, and never the
            // development server.
            if (Versions.IsRelease && !server.IsLoopback)
                UpdateOffer.Offer(window, new AppUpdater(), Versions.Current);
        }

        // Minimum time on screen, so a fast machine does not click past it in a flicker.
        var started = Stopwatch.StartNew();
        async void Minimum()
        {
            // Example: ready after 300 ms waits a further 600 ms; ready after 2 s shows at once.
            var rest = TimeSpan.FromMilliseconds(900) - started.Elapsed;
            if (rest > TimeSpan.Zero) await Task.Delay(rest);
            Show();
        }

        // Ready may already have fired during the constructor, so it is checked before
        // subscribing.
        if (window.IsReady) Minimum(); else window.Ready += Minimum;
        // Safety net — never allowed to be the only thing standing between a person and the app.
        _ = Task.Delay(TimeSpan.FromSeconds(8)).ContinueWith(_ => Dispatcher.Invoke(Show));
    }

    /// <summary>
    /// Dispose releases the single-copy claim even after an early Shutdown, where _single is null.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        _single?.Dispose();
        base.OnExit(e);
    }
}
