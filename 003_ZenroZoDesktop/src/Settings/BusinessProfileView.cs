/*
 * Edits the shop's profile: name, contact and address fields, the cashier rules (round-off,
 * maximum discount, default price tier), and a read-only GST summary. The constructor builds the
 * layout, then hooks every input's change event to Changed. On Loaded, Fill reads the server
 * document, fills the inputs and stores a snapshot that later edits are compared against to set
 * the save line's dirty flag. Save runs Check, sends a PATCH with the top-level fields and a
 * nested settings object, and refreshes the snapshot on success. Without view permission only a
 * no-access card is shown, and without update permission the inputs are disabled and a read-only
 * footer replaces the save line.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using ZenroZo.Desktop.Accounts;
using ZenroZo.Desktop.Bills;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Shell;

namespace ZenroZo.Desktop.Settings;

/// <summary>The shop's own details, what it allows a cashier to do, and how it
/// declares GST.</summary>
public sealed class BusinessProfileView : UserControl
{
    private readonly ShellView _shell;
    private readonly Application.ShopServer _api;
    private readonly SaveLine _save;
    /// <summary>
    /// Snapshot of the values as loaded or last saved. It stays null until Fill succeeds, so
    /// Changed does nothing while Fill is first writing the boxes.
    /// </summary>
    private string? _first;

    private readonly TextBox _name = AccKit.Box(GridKit.T("bp.name"), 80), _phone = AccKit.Box(GridKit.T("bp.phone"), 20), _email = AccKit.Box(GridKit.T("bp.email"), 120),
        _address1 = AccKit.Box(GridKit.T("bp.address1"), 200), _address2 = AccKit.Box(GridKit.T("bp.address2"), 200), _city = AccKit.Box(GridKit.T("bp.city"), 60),
        _pincode = AccKit.Box(GridKit.T("bp.pincode"), 6), _discount = AccKit.Box(GridKit.T("bp.discount"), 6, money: true);
    private readonly ComboBox _tier = AccKit.Combo(GridKit.T("bp.tier"), [("retail", GridKit.T("bp.retail")), ("wholesale", GridKit.T("bp.wholesale"))], "retail");
    private readonly SwitchRow _roundOff = new(GridKit.T("bp.roundOff"), GridKit.T("bp.roundOffHint"), true);
    private readonly StackPanel _gst = new();

    public BusinessProfileView(ShellView shell)
    {
        // The save callback discards Save's task, so Save reports its own failures through
        // _save.Error.
        _shell = shell; _api = shell.Api; _save = new SaveLine(() => _ = Save());
        Content = Build();
        // Handlers are attached after Build, so the enable state and layout are already set when
        // they first fire.
        foreach (var box in new[] { _name, _phone, _email, _address1, _address2, _city, _pincode, _discount }) box.TextChanged += (_, _) => Changed();
        _tier.SelectionChanged += (_, _) => Changed();
        _roundOff.Changed += _ => Changed();
        Loaded += async (_, _) => await Fill();
    }

    /// <summary>
    /// Counts as no permission when the shell has no Info yet.
    /// </summary>
    private bool CanEdit => _shell.Info?.Can("business.update") ?? false;

    private UIElement Build()
    {
        if (_shell.Info?.Can("business.view") != true) return GridKit.Card(GridKit.Words(GridKit.T("rp.noAccess"), 13, GridKit.B("Ink2")), new Thickness(14));

        // The enable state is read once, at build time, and not updated if permissions change
        // later.
        foreach (var c in new Control[] { _name, _phone, _email, _address1, _address2, _city, _pincode, _discount, _tier, _roundOff }) c.IsEnabled = CanEdit;

        var shop = SettingsKit.Section(GridKit.T("bp.shop"), GridKit.T("bp.shopHint"),
            AccKit.Field(GridKit.T("bp.name"), _name),
            SettingsKit.Row(AccKit.Field(GridKit.T("bp.phone"), _phone), AccKit.Field(GridKit.T("bp.email"), _email)),
            AccKit.Field(GridKit.T("bp.address1"), _address1),
            AccKit.Field(GridKit.T("bp.address2"), _address2),
            SettingsKit.Row(AccKit.Field(GridKit.T("bp.city"), _city), AccKit.Field(GridKit.T("bp.pincode"), _pincode)));

        var hint = GridKit.Words(GridKit.T("bp.discountHint"), 12, GridKit.B("Ink2"));
        hint.TextWrapping = TextWrapping.Wrap;
        var rules = SettingsKit.Section(GridKit.T("bp.rules"), GridKit.T("bp.rulesHint"), _roundOff,
            SettingsKit.Row(AccKit.Field(GridKit.T("bp.discount"), _discount), AccKit.Field(GridKit.T("bp.tier"), _tier)), hint);

        var change = GridKit.Outline("Icon.ArrowRight", GridKit.T("bp.changeGst"), () => _shell.Navigate("/gst/setup"));
        change.HorizontalAlignment = HorizontalAlignment.Left;
        change.Margin = new Thickness(0, 8, 0, 0);
        var gst = SettingsKit.Section(GridKit.T("bp.gst"), GridKit.T("bp.gstHint"), _gst, change);

        var head = GridKit.Words(GridKit.T("st.business"), 15, GridKit.B("Ink"), FontWeights.Bold);
        head.Margin = new Thickness(0, 0, 0, 8);
        // Only editors get the save line; everyone else gets the read-only footer in that slot.
        return ListPage.Screen(head, SettingsKit.Columns([shop], [rules, gst], CanEdit ? _save : SettingsKit.ReadOnly()));
    }

    /// <summary>
    /// Fields are joined with a control character, so a boundary moving between fields changes the
    /// string: name "ab" with city "c" differs from name "a" with city "bc". The tier code and the
    /// round-off flag are part of the comparison too.
    /// </summary>
    private string Snapshot() => string.Join("\u0001", _name.Text, _phone.Text, _email.Text, _address1.Text, _address2.Text, _city.Text,
        _pincode.Text, _discount.Text, AccKit.Picked(_tier), _roundOff.On);

    private void Changed() { if (_first != null) _save.Dirty = Snapshot() != _first; }

    private async Task Fill()
    {
        try
        {
            var doc = await _api.Get("");
            var b = doc["business"]!;
            var settings = b["settings"];
            _name.Text = (string?)b["name"] ?? "";
            _phone.Text = (string?)b["phone"] ?? "";
            _email.Text = (string?)b["email"] ?? "";
            _address1.Text = (string?)b["addressLine1"] ?? "";
            _address2.Text = (string?)b["addressLine2"] ?? "";
            _city.Text = (string?)b["city"] ?? "";
            _pincode.Text = (string?)b["pincode"] ?? "";
            _roundOff.On = (bool?)settings?["roundOff"] ?? true;
            // The stored value is in basis points and is shown as a percent: 1250 becomes 12.5 and
            // 500 becomes 5. "0.##" drops trailing zeros, and the invariant culture keeps "." as
            // the decimal mark.
            _discount.Text = (Js.Whole(settings?["cashierMaxDiscountBp"]) / 100m).ToString("0.##", CultureInfo.InvariantCulture);
            AccKit.Pick(_tier, (string?)settings?["defaultPriceTier"] ?? "retail");

            // The GST declaration reads off what the shop already knows — there is no
            // number to type here.
            _gst.Children.Clear();
            // Missing gstType falls back to "unregistered", which also picks the label key
            // "gr.su.unregistered".
            var gstType = (string?)b["gstType"] ?? "unregistered";
            _gst.Children.Add(GridKit.Facts(
                [
                    (GridKit.T("gr.su.type"), GridKit.Words(GridKit.T("gr.su." + gstType), 13, GridKit.B("Ink"), FontWeights.SemiBold)),
                    (GridKit.T("gr.c.gstin"), GridKit.Words(((string?)b["gstin"]) is { Length: > 0 } g ? g : "—", 13, GridKit.B("Ink"))),
                    (GridKit.T("gr.su.state"), GridKit.Words(Reports.GstRules.PlaceName((string?)b["stateCode"]), 13, GridKit.B("Ink"))),
                    (GridKit.T("gr.su.legal"), GridKit.Words(((string?)b["legalName"]) is { Length: > 0 } l ? l : "—", 13, GridKit.B("Ink"))),
                ], 250));
            // Taken only after every box is filled. On a repeat Fill, _first is already set, so
            // filling can mark the page dirty; the next line clears that.
            _first = Snapshot();
            _save.Dirty = false;
        }
        catch (Exception e) when (AccKit.Expected(e)) { _save.Error(GridKit.T("rp.failed")); }
    }

    /// <summary>First problem with the fields, or "" — friendly here, asserted by the refusal after.</summary>
    public string Check()
    {
        // Only the name is required, at least two characters after trimming. Phone, email and
        // pincode are checked only when non-blank. The discount must always be accepted by
        // SettingsRules.DiscountBp.
        if (_name.Text.Trim().Length < 2) return GridKit.T("bp.err.name");
        if (_phone.Text.Trim().Length > 0 && !SettingsRules.PhoneRe.IsMatch(_phone.Text.Trim())) return GridKit.T("bp.err.phone");
        if (_email.Text.Trim().Length > 0 && !SettingsRules.EmailRe.IsMatch(_email.Text.Trim())) return GridKit.T("bp.err.email");
        if (_pincode.Text.Trim().Length > 0 && !SettingsRules.PincodeRe.IsMatch(_pincode.Text.Trim())) return GridKit.T("bp.err.pincode");
        if (SettingsRules.DiscountBp(_discount.Text) is null) return GridKit.T("bp.err.discount");
        return "";
    }

    /// <summary>Blank reads as absent — on purpose.</summary>
    private static JsonNode? OrNull(TextBox b) => b.Text.Trim() is { Length: > 0 } t ? t : null;

    private async Task Save()
    {
        // Validation runs before Busy is set, so a bad field never locks the save line.
        var bad = Check();
        if (bad.Length > 0) { _save.Error(bad); return; }
        _save.Busy = true;
        try
        {
            // The name is always sent trimmed. A blank optional field goes as JSON null through
            // OrNull, and the discount is converted back to basis points.
            await _api.Patch("", new JsonObject
            {
                ["name"] = _name.Text.Trim(),
                ["phone"] = OrNull(_phone),
                ["email"] = OrNull(_email),
                ["addressLine1"] = OrNull(_address1),
                ["addressLine2"] = OrNull(_address2),
                ["city"] = OrNull(_city),
                ["pincode"] = OrNull(_pincode),
                ["settings"] = new JsonObject
                {
                    ["roundOff"] = _roundOff.On,
                    ["cashierMaxDiscountBp"] = SettingsRules.DiscountBp(_discount.Text),
                    ["defaultPriceTier"] = AccKit.Picked(_tier),
                },
            });
            // Re-based on the saved values, so the next Changed compares against what the server
            // now holds.
            _first = Snapshot();
            _save.Done(GridKit.T("st.saved"));
        }
        catch (Exception e) when (AccKit.Expected(e)) { _save.Error(AccKit.Refusal(e)); }
        finally { _save.Busy = false; }
    }
}
