using System.Windows.Media;
using System.Windows.Media.Imaging;

using ZenroZo.Desktop.Ui;

namespace ZenroZo.Desktop;

/// Pictures from the app's own assets, frozen and cached by name.
public static class Pictures
{
    /// <summary>
    /// Not locked, so it is meant to be used from the UI thread only.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> Cache = new();

    public static ImageSource Get(string name) => Cache.TryGetValue(name, out var v) ? v
        : Cache[name] = FreezePng("ZenroZo;component/Assets/Icons/" + name + ".png");

    /// The artwork under Assets/Illustrations, cached apart from the icons.
    public static ImageSource Art(string name) => Cache.TryGetValue("art:" + name, out var v) ? v
        : Cache["art:" + name] = FreezePng("ZenroZo;component/Assets/Illustrations/" + name + ".png");

    private static ImageSource FreezePng(string relative)
    {
        var image = new BitmapImage(new Uri("pack://application:,,,/" + relative));
        // Frozen so the one cached image can be shared across windows and threads.
        image.Freeze();
        return image;
    }
}
