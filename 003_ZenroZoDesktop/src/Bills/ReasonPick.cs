/*
 * A horizontal panel pairs a reason dropdown with a free-text box that is shown only while "Other"
 * is selected. Each selection change updates that visibility and raises Changed. Mouse picks also
 * either focus the text box or raise Picked, while arrow-key moves do not. Enter on a closed
 * dropdown or in the text box raises Done. Text reads whichever of the two inputs is active.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using ZenroZo.Desktop.Items;

namespace ZenroZo.Desktop.Bills;

// Return-reason picker: a dropdown of preset stock reasons plus "Other", which swaps in a
// free-text box. Keyboard: dropdown → Enter on "Other" jumps to the box → Enter commits and
// moves on. Shared by the return dialog and the sales-return screen so both behave the same.
public sealed class ReasonPick : StackPanel
{
    /// <summary>
    /// Tag of the "Other" item, which Chosen is compared against.
    /// </summary>
    private const string Other = "__other";
    private readonly ComboBox _pick;
    private readonly TextBox _other;
    private readonly Grid _otherBox;
    /// <summary>
    /// Set only inside Reset, so a programmatic reset raises neither Changed nor Picked.
    /// </summary>
    private bool _filling;
    /// <summary>
    /// True after Up/Down and cleared by a mouse press, so arrowing through the list does not
    /// commit each item or steal focus.
    /// </summary>
    private bool _byKey;

    public event Action<string>? Picked; // a preset was chosen — commit and move on
    public event Action? Done;           // Enter on a chosen reason or on the Other text box
    public event Action? Changed;        // the chosen reason changed (re-validate)

    public ReasonPick(IEnumerable<string> reasons)
    {
        _pick = new ComboBox { Height = 26, Width = 200, FontSize = 12.5, VerticalContentAlignment = VerticalAlignment.Center };
        _other = new TextBox { Height = 26, Width = 260, FontSize = 12.5, Padding = new Thickness(6, 0, 6, 0), VerticalContentAlignment = VerticalAlignment.Center, MaxLength = 300 };
        Orientation = Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Center;

        AutomationProperties.SetName(_pick, GridKit.T("sr.reason"));
        // Placeholder item with an empty tag, so Chosen and Text stay "" until a real reason is
        // chosen.
        _pick.Items.Add(new ComboBoxItem { Content = GridKit.T("sr.pickReason"), Tag = "" });
        foreach (var r in reasons) _pick.Items.Add(new ComboBoxItem { Content = r, Tag = r });
        _pick.Items.Add(new ComboBoxItem { Content = GridKit.T("sr.others"), Tag = Other });
        _pick.SelectedIndex = 0;

        AutomationProperties.SetName(_other, GridKit.T("sr.otherHint"));
        _other.ToolTip = GridKit.T("sr.otherHint");
        // Hinted returns a wrapping Grid, and visibility is toggled on that wrapper rather than on
        // the text box.
        _otherBox = NewBillView.Hinted(_other);
        _otherBox.Margin = new Thickness(8, 0, 0, 0);
        _otherBox.Visibility = Visibility.Collapsed;

        Children.Add(_pick);
        Children.Add(_otherBox);

        _pick.SelectionChanged += (_, _) =>
        {
            if (_filling || _pick.SelectedItem is not ComboBoxItem { Tag: string }) return;
            _otherBox.Visibility = Chosen == Other ? Visibility.Visible : Visibility.Collapsed;
            Changed?.Invoke();
            if (_byKey) return;
            if (Chosen == Other)
                Dispatcher.InvokeAsync(() => _other.Focus(), DispatcherPriority.Input);
            else if (Chosen.Length > 0)
                Picked?.Invoke(Chosen);
        };
        _pick.PreviewMouseDown += (_, _) => _byKey = false;
        _pick.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is System.Windows.Input.Key.Up or System.Windows.Input.Key.Down) _byKey = true;
            // Enter with the dropdown open is left to the ComboBox itself.
            if (e.Key != System.Windows.Input.Key.Enter || _pick.IsDropDownOpen) return; // closed-dropdown Enter
            e.Handled = true;
            if (Chosen == Other) { _other.Focus(); return; }
            if (Chosen.Length > 0) Done?.Invoke();
        };
        _other.TextChanged += (_, _) => Changed?.Invoke();
        _other.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != System.Windows.Input.Key.Enter) return;
            e.Handled = true;
            Done?.Invoke();
        };
    }

    private string Chosen =>
        _pick.SelectedItem is ComboBoxItem { Tag: string t } ? t : "";

    /// <summary>
    /// A preset gives its tag, "Other" gives the typed text (possibly empty), and the placeholder
    /// gives "".
    /// </summary>
    public string Text => Chosen == Other ? _other.Text : Chosen;

    public void Reset()
    {
        _filling = true;
        _pick.SelectedIndex = 0;
        _other.Text = "";
        _otherBox.Visibility = Visibility.Collapsed;
        _filling = false;
    }

    public void FocusIn()
    {
        // Focuses the text box when "Other" is selected, otherwise the dropdown.
        if (Chosen == Other) _other.Focus();
        else _pick.Focus();
    }
}
