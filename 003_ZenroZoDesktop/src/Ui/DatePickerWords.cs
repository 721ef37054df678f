using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ZenroZo.Desktop.Ui;

/// <summary>
/// WPF writes a date picker's hint ("Select a date") and button tip in English; every picker takes
/// them from Texts instead. The hint is WPF's own internal property, shown by the box's
/// PART_Watermark, so that part is given the words directly.
/// </summary>
public static class DatePickerWords
{
    public static void Register() =>
        EventManager.RegisterClassHandler(typeof(DatePicker), FrameworkElement.LoadedEvent, new RoutedEventHandler(Words));

    private static void Words(object sender, RoutedEventArgs e)
    {
        var picker = (DatePicker)sender;
        if (picker.Template?.FindName("PART_TextBox", picker) is DatePickerTextBox box)
        {
            box.ApplyTemplate();
            if (box.Template?.FindName("PART_Watermark", box) is ContentControl hint) hint.Content = Texts.T("dp.pick");
        }
        if (picker.Template?.FindName("PART_Button", picker) is Button button) button.ToolTip = Texts.T("dp.open");
    }
}
