using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace ZenroZo.Desktop.Ui;

/// <summary>The short feedback a press gives: the face dims and comes back.</summary>
public static class Ripple
{
    public static void Add(Button button, Border face)
    {
        button.PreviewMouseLeftButtonDown += (_, _) =>
            face.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.7, 1, TimeSpan.FromMilliseconds(220)));
    }
}
