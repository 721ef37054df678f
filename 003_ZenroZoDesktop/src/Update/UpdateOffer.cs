using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using ZenroZo.Infrastructure.Update;

namespace ZenroZo.Desktop.Update;

/// <summary>At start, offers a newer version: asks, downloads it with its progress shown, and runs the checked
/// parcel in place of this copy.</summary>
public static class UpdateOffer
{
    public static async void Offer(Window window, AppUpdater updater, Version current)
    {
        var failed = "up.checkFailed";
        try
        {
            // Checked off the UI thread, so start-up never waits on the network.
            var update = await Task.Run(() => updater.Check(current));
            if (update is null)
            {
                return;
            }
            var words = new Dictionary<string, object> { ["v"] = update.Version.ToString(3) };
            if (MessageBox.Show(window, Texts.T("up.ask", words), "ZenroZo",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            failed = "up.failed";
            var bar = new ProgressBar { Height = 16, Maximum = 100 };
            var wait = new Window
            {
                Owner = window, Title = "ZenroZo", Width = 380, SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new StackPanel
                {
                    Margin = new Thickness(20),
                    Children = { new TextBlock { Text = Texts.T("up.downloading", words), Margin = new Thickness(0, 0, 0, 12) }, bar },
                },
            };
            // The person closing the progress window stops the download; closing it here once done does not.
            using var stop = new CancellationTokenSource();
            var done = false;
            wait.Closed += (_, _) => { if (!done) stop.Cancel(); };
            wait.Show();
            // Progress made here posts each percent back to the UI thread.
            var percent = new Progress<int>(p => bar.Value = p);
            string? file;
            try
            {
                file = await Task.Run(() => updater.Download(update, ((IProgress<int>)percent).Report, stop.Token));
            }
            finally
            {
                done = true;
                if (!stop.IsCancellationRequested) wait.Close();
            }
            if (stop.IsCancellationRequested)
            {
                return;
            }
            if (file is null)
            {
                MessageBox.Show(window, Texts.T("up.failed"), "ZenroZo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The installer replaces this copy, so this one ends once it has started.
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            System.Windows.Application.Current.Shutdown();
        }
        catch (OperationCanceledException)
        {
            // The person closed the progress window.
        }
        catch (Exception e)
        {
            CrashLog.Write(e);
            MessageBox.Show(window, Texts.T(failed), "ZenroZo", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
