using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ZenroZo.Desktop.Ui;

/// The brand on a plain card, shown while the main window is built.
public sealed class SplashWindow : Window
{
    public SplashWindow()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Width = 360; Height = 220;
        Title = "ZenroZo";
        SetResourceReference(BackgroundProperty, "MedSoft");
        var name = new TextBlock { Text = "ZenroZo", FontSize = 26, FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) };
        name.SetResourceReference(TextBlock.ForegroundProperty, "OnMedFull");
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new Image { Width = 64, Height = 64,
            Source = new BitmapImage(new Uri("pack://application:,,,/ZenroZo;component/Assets/Brand/zenrozo-mark.png")) });
        panel.Children.Add(name);
        Content = panel;
    }
}
