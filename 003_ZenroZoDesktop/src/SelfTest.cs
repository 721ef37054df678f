using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using ZenroZo.Desktop.Shell;
using ZenroZo.Desktop.Update;
using ZenroZo.Infrastructure;

namespace ZenroZo.Desktop;

/// <summary>
/// The test harness's run: the main window against the server named by --server= or
/// ZENROZO_SERVER, with no single-copy claim and no splash. Once a shop is open the scenario's
/// shell path opens; the run ends with 0 once that page is shown, or with 1 and the error in the
/// crash log.
/// </summary>
public static class SelfTest
{
    public static void Run(string scenario, App app)
    {
        // Only the run decides how it ends, not the last window closing.
        app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        void Fail(Exception e)
        {
            CrashLog.Write(e);
            app.Shutdown(1);
        }
        app.DispatcherUnhandledException += (_, x) => { x.Handled = true; Fail(x.Exception); };
        try
        {
            var window = new MainWindow(Server.From(Environment.GetCommandLineArgs(),
                Environment.GetEnvironmentVariable("ZENROZO_SERVER")));
            app.MainWindow = window;
            // Closed before the page showed, the run never reached it. After a Shutdown this
            // second one is ignored.
            window.Closed += (_, _) => app.Shutdown(1);
            bool opened = false;
            void Go()
            {
                // The first shell only: a redraw puts a new one in the window.
                if (opened || window.Body.Content is not ShellView shell) return;
                opened = true;
                try
                {
                    shell.Navigate(scenario);
                    if (shell.CurrentPath != scenario || shell.OpenScreen is not FrameworkElement page)
                        throw new InvalidOperationException($"No page at {scenario}.");
                    // Shown once loaded, and its first work begun by the idle pass.
                    void Shown() => app.Dispatcher.BeginInvoke(() => app.Shutdown(0), DispatcherPriority.ApplicationIdle);
                    if (page.IsLoaded) Shown(); else page.Loaded += (_, _) => Shown();
                }
                // Reached from inside the window's own unawaited opening, where nothing else
                // would see it.
                catch (Exception e) { Fail(e); }
            }
            DependencyPropertyDescriptor.FromProperty(ContentControl.ContentProperty, typeof(ContentControl))
                .AddValueChanged(window.Body, (_, _) => Go());
            Go();
            window.Show();
        }
        catch (Exception e) { Fail(e); }
    }
}
