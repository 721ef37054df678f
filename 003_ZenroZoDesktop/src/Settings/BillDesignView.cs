/*
 * Edits a shop's invoice settings: identity numbers, phone, UPI and bank details, footer and
 * terms, three switches, a drug-licence validity date and a paper format, plus logo and signature
 * pictures. On load, Fill reads the business from the API, sets every control, takes a snapshot of
 * the form in _first and then shows the pictures. Each edit runs Changed, which compares the
 * current form JSON with that snapshot to mark the save line dirty. Save uppercases some fields,
 * checks them, and patches only the keys that differ from the snapshot, then snapshots again.
 * Pictures use their own upload and delete calls and are never part of the form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ZenroZo.Application;
using ZenroZo.Desktop.Accounts;
using ZenroZo.Desktop.Bills;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Shell;
using Microsoft.Win32;

namespace ZenroZo.Desktop.Settings;

/// <summary>Invoice arrangement: regulated identities, bank, pictures, paper.</summary>
public sealed class BillDesignView : UserControl
{
    private readonly ShellView _shell;
    private readonly ShopServer _api;

    /// <summary>
    /// Settings keys edited as text boxes. The constructor pairs each with a label and length by
    /// index, so this array and that one must stay the same length and order. Fill and Form read
    /// and write settings under these same names.
    /// </summary>
    private static readonly string[] Keys = ["ownerName", "pan", "fssai", "udyam", "drugLicence20", "drugLicence21",
        "invoicePhone", "upiId", "bankAccountName", "bankName", "bankAccountNo", "bankIfsc", "bankBranch", "invoiceFooter", "termsText"];
    /// <summary>
    /// Keys whose text is uppercased, both when Check tests it and when Save writes it back.
    /// </summary>
    private static readonly string[] Upper = ["pan", "udyam", "bankIfsc", "drugLicence20", "drugLicence21"];

    private readonly Dictionary<string, TextBox> _boxes = [];
    private readonly SwitchRow _showSignature, _showQr, _showBank;
    private readonly DatePicker _validTill;
    private readonly ComboBox _paper;
    private readonly Picture _logo, _signature;
    private readonly SaveLine _save;
    /// <summary>
    /// The form as last loaded or saved. It is null until Fill has set the controls, which keeps
    /// Changed quiet while filling and stops Save from sending anything.
    /// </summary>
    private JsonObject? _first;

    /// <summary>Where a picture’s file is found.</summary>
    public Func<string?>? PickFile { get; set; } = static () =>
    {
        // Returns null when the dialog is cancelled. Because PickFile is a settable property,
        // another picker can replace this dialog.
        var dialog = new OpenFileDialog { Filter = "Picture (JPEG, PNG, WebP)|*.jpg;*.jpeg;*.png;*.webp" };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    };

    public BillDesignView(ShellView shell)
    {
        _shell = shell;
        _api = shell.Api;
        // Each box's label key and length, in the order of Keys.
        (string Label, int Max)[] boxes =
        [
            ("bd.ownerName", 80), ("bd.pan", 10), ("bd.fssai", 14), ("bd.udyam", 19), ("bd.dl20", 40), ("bd.dl21", 40),
            ("bd.phone", 20), ("bd.upiId", 80), ("bd.accountName", 80), ("bd.bankName", 80), ("bd.accountNo", 20),
            ("bd.ifsc", 11), ("bd.branch", 80), ("bd.footer", 200), ("bd.terms", 500),
        ];
        // Boxes[i] gives the label and maximum length for Keys[i]; Form later reads each box back
        // by its key.
        for (var i = 0; i < Keys.Length; i++)
        {
            var box = AccKit.Box(GridKit.T(boxes[i].Label), boxes[i].Max);
            box.TextChanged += (_, _) => Changed();
            _boxes[Keys[i]] = box;
        }
        _showSignature = new SwitchRow(GridKit.T("bd.showSignature"), null, false);
        _showQr = new SwitchRow(GridKit.T("bd.showQr"), GridKit.T("bd.showQrHint"), false);
        _showBank = new SwitchRow(GridKit.T("bd.showBank"), null, false);
        foreach (var s in new[] { _showSignature, _showQr, _showBank }) s.Changed += _ => Changed();
        _validTill = new DatePicker { Height = 26, FontSize = 12.5 };
        AutomationProperties.SetName(_validTill, GridKit.T("bd.dlValidTill"));
        _validTill.SelectedDateChanged += (_, _) => Changed();
        // The saved printFormat values, named as the printed templates they pick.
        _paper = AccKit.Combo(GridKit.T("bd.paper"),
            [.. new[] { "a4", "a5", "80mm", "58mm" }.Select(f => (f, InvoiceRules.Template(InvoiceRules.FromShop(f)).Name))], "80mm");
        _paper.SelectionChanged += (_, _) => Changed();
        _logo = new Picture(this, "logo", GridKit.T("bd.logo"));
        _signature = new Picture(this, "signature", GridKit.T("bd.signature"));
        // The save line starts Save without awaiting it; Save reports expected failures through
        // the save line itself.
        _save = new SaveLine(() => _ = Save());
        Content = Build();
        // Fill runs on every Loaded event, so the view refetches whenever it is shown again.
        Loaded += async (_, _) => await Fill();
    }

    /// <summary>
    /// False when the shell has no info yet, so the view is read-only by default.
    /// </summary>
    private bool CanEdit => _shell.Info?.Can("business.update") ?? false;

    private UIElement Build()
    {
        FrameworkElement Field(string k, string label) => AccKit.Field(GridKit.T(label), _boxes[k]);

        // Without the view right, only a no-access card is built. The controls still exist and
        // Fill still runs on Loaded.
        if (_shell.Info?.Can("business.view") != true)
            return GridKit.Card(GridKit.Words(GridKit.T("rp.noAccess"), 13, GridKit.B("Ink2")), new(14));

        // Enabled state is decided once, here, from the right at build time.
        foreach (var el in _boxes.Values.Cast<Control>().Concat([_showSignature, _showQr, _showBank, _paper, _validTill]))
            el.IsEnabled = CanEdit;
        _paper.Width = 240;
        _paper.HorizontalAlignment = HorizontalAlignment.Left;

        var header = GridKit.Words(GridKit.T("st.billDesign"), 15, GridKit.B("Ink"), FontWeights.Bold);
        header.Margin = new(0, 0, 0, 8);

        return ListPage.Screen(
            header,
            SettingsKit.Columns(
                [
                    SettingsKit.Section(GridKit.T("bd.pictures"), GridKit.T("bd.picturesHint"),
                        SettingsKit.Row(_logo, _signature), Field("ownerName", "bd.ownerName"), _showSignature),
                    SettingsKit.Section(GridKit.T("bd.ids"), GridKit.T("bd.idsHint"),
                        SettingsKit.Row(Field("pan", "bd.pan"), Field("fssai", "bd.fssai")),
                        SettingsKit.Row(Field("udyam", "bd.udyam"), Field("invoicePhone", "bd.phone"))),
                    SettingsKit.Section(GridKit.T("bd.dl"), GridKit.T("bd.dlHint"),
                        SettingsKit.Row(Field("drugLicence20", "bd.dl20"), Field("drugLicence21", "bd.dl21")),
                        SettingsKit.Row(AccKit.Field(GridKit.T("bd.dlValidTill"), _validTill), new Border())),
                    SettingsKit.Section(GridKit.T("bd.paper"), GridKit.T("bd.paperHint"), _paper),
                ],
                [
                    SettingsKit.Section(GridKit.T("bd.upi"), GridKit.T("bd.upiHint"), Field("upiId", "bd.upiId"), _showQr),
                    SettingsKit.Section(GridKit.T("bd.bank"), GridKit.T("bd.bankHint"),
                        SettingsKit.Row(Field("bankAccountName", "bd.accountName"), Field("bankName", "bd.bankName")),
                        SettingsKit.Row(Field("bankAccountNo", "bd.accountNo"), Field("bankIfsc", "bd.ifsc"), Field("bankBranch", "bd.branch")),
                        _showBank),
                    SettingsKit.Section(GridKit.T("bd.words"), null,
                        Field("invoiceFooter", "bd.footer"), Field("termsText", "bd.terms")),
                ],
                CanEdit ? _save : SettingsKit.ReadOnly()));
    }

    /// <summary>The arrangement now on screen. Pictures are their own endpoint, so they aren’t here.</summary>
    private JsonObject Form()
    {
        var form = new JsonObject();
        foreach (var key in Keys)
            form[key] = _boxes[key].Text.Trim();
        // Written as yyyy-MM-dd in the invariant culture, or "" when no date is picked. Fill
        // parses the same format, so a saved date round-trips unchanged.
        form["drugLicenceValidTill"] = _validTill.SelectedDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "";
        form["printFormat"] = AccKit.Picked(_paper);
        form["showSignature"] = _showSignature.On;
        form["showUpiQr"] = _showQr.On;
        form["showBankOnInvoice"] = _showBank.On;
        return form;
    }

    private void Changed()
    {
        // Compares whole serialised forms. For example, typing a letter and deleting it again
        // makes the form equal the snapshot, so Dirty returns to false.
        if (_first != null)
            _save.Dirty = Form().ToJsonString() != _first.ToJsonString();
    }

    /// <summary>Fills from saved truth.</summary>
    internal async Task Fill()
    {
        try
        {
            var body = await _api.Get("");
            var business = body["business"]!;
            var settings = business["settings"];

            // Cleared before the controls are set, so the change events that filling raises don't
            // compare against a stale snapshot.
            _first = null;
            foreach (var key in Keys)
                _boxes[key].Text = (string?)settings?[key] ?? "";
            // An absent or malformed date leaves the picker empty rather than failing the load.
            _validTill.SelectedDate = System.DateTime.TryParseExact((string?)settings?["drugLicenceValidTill"], "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date) ? date : null;
            AccKit.Pick(_paper, (string?)settings?["printFormat"] ?? "80mm");
            _showSignature.On = (bool?)settings?["showSignature"] ?? false;
            _showQr.On = (bool?)settings?["showUpiQr"] ?? false;
            _showBank.On = (bool?)settings?["showBankOnInvoice"] ?? false;
            // Taken only after every control is set, so Dirty reflects user edits alone.
            _first = Form();
            _save.Dirty = false;

            // Pictures are shown after the snapshot and have no part in it.
            await _logo.Show((string?)business["logoUrl"]);
            await _signature.Show((string?)business["signatureUrl"]);
        }
        catch (Exception ex) when (AccKit.Expected(ex)) { _save.Error(GridKit.T("rp.failed")); }
    }

    /// <summary>The honest reason, else "".</summary>
    public string Check()
    {
        // Each value is trimmed. An empty field passes, so every one of these is optional. The
        // first failing entry in list order gives the only message returned.
        string V(string k) => _boxes[k].Text.Trim();
        foreach (var (key, re, error) in new[]
            {
                ("pan", SettingsRules.PanRe, "bd.err.pan"), ("fssai", SettingsRules.FssaiRe, "bd.err.fssai"),
                ("udyam", SettingsRules.UdyamRe, "bd.err.udyam"), ("drugLicence20", SettingsRules.DrugLicenceRe, "bd.err.dl"),
                ("drugLicence21", SettingsRules.DrugLicenceRe, "bd.err.dl"), ("upiId", SettingsRules.UpiRe, "bd.err.upi"),
                ("bankAccountNo", SettingsRules.BankNoRe, "bd.err.bankNo"), ("bankIfsc", SettingsRules.IfscRe, "bd.err.ifsc"),
                ("invoicePhone", SettingsRules.PhoneRe, "bp.err.phone"),
            })
            if (V(key).Length > 0 && !re.IsMatch(Upper.Contains(key) ? V(key).ToUpperInvariant() : V(key)))
                return GridKit.T(error);
        return "";
    }

    private async Task Save()
    {
        // Writing the boxes raises TextChanged, so Changed runs again on the uppercased text
        // before the check.
        foreach (var key in Upper)
            _boxes[key].Text = _boxes[key].Text.Trim().ToUpperInvariant();

        if (Check() is { Length: > 0 } check)
        {
            _save.Error(check);
            return;
        }
        // No snapshot means Fill never succeeded, so there is nothing to diff against.
        if (_first == null)
            return;

        var form = Form();
        var partial = new JsonObject();
        // Only keys whose JSON differs are sent. If just upiId changed, the body is
        // {"settings":{"upiId":…}}.
        foreach (var (key, now) in form)
            if (now?.ToJsonString() != _first[key]?.ToJsonString())
                partial[key] = now?.DeepClone();

        _save.Busy = true;
        try
        {
            await _api.Patch("", new JsonObject { ["settings"] = partial });
            // After a successful patch, the next diff is taken against what was just saved.
            _first = Form();
            _save.Done(GridKit.T("st.saved"));
        }
        catch (Exception ex) when (AccKit.Expected(ex)) { _save.Error(AccKit.Refusal(ex)); }
        finally { _save.Busy = false; }
    }

    /// <summary>One picture slot, drawn whole, centred, never distorted.</summary>
    private sealed class Picture : StackPanel
    {
        private readonly BillDesignView _view;
        private readonly string _kind, _label;
        /// <summary>
        /// Fixed frame height. The image inside is capped at 80 with a margin of 6 and stretched
        /// uniformly, so it keeps its shape.
        /// </summary>
        private readonly Border _frame = new() { Height = 92, CornerRadius = new(8), BorderThickness = new(1), Margin = new(0, 2, 0, 6) };
        private readonly StackPanel _buttons = new() { Orientation = Orientation.Horizontal };
        private readonly TextBlock _problem = AccKit.Problem();
        /// <summary>
        /// Address last given to Show. It decides between the upload and change labels and whether
        /// a remove button appears.
        /// </summary>
        private string? _url;

        public Picture(BillDesignView view, string kind, string label)
        {
            _view = view;
            _kind = kind;
            _label = label;
            _frame.BorderBrush = GridKit.B("LineStrong");
            _frame.Background = GridKit.B("Paper");

            Margin = new(0, 0, 0, 8);
            Children.Add(GridKit.Words(label, 11.5, GridKit.B("Ink2"), FontWeights.Medium));
            Children.Add(_frame);
            Children.Add(_buttons);
            Children.Add(_problem);
            // Starts empty, with buttons according to the edit right.
            Render(null);
        }

        /// <summary>Shows the picture at the given address, or none.</summary>
        public async Task Show(string? url)
        {
            // Kept even when fetching fails. In that case the frame shows none, but change and
            // remove are still offered.
            _url = url;
            if (url == null)
            {
                Render(null);
                return;
            }
            try
            {
                // The address from the server is a path under the API, fetched as the product
                // pictures are.
                var bytes = await _view._api.Image(url);
                var image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = new MemoryStream(bytes);
                // OnLoad decodes the whole stream at EndInit, so the bitmap doesn't rely on the
                // stream afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                Render(image);
            }
            catch { Render(null); }
        }

        private void Render(BitmapImage? image)
        {
            _frame.Child = image is null
                ? new TextBlock { Text = GridKit.T("bd.none"), FontSize = 12, Foreground = GridKit.B("Ink2"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                : new System.Windows.Controls.Image
                {
                    Source = image,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    Margin = new(6),
                    MaxHeight = 80,
                };

            // Buttons are rebuilt on every render, so their labels follow the current _url.
            _buttons.Children.Clear();
            if (!_view.CanEdit)
                return;   // Without the right, a picture shows (it is on the invoice) but there is no button to change it.
            var change = GridKit.Outline("Icon.ImageUp", GridKit.T(_url is { Length: > 0 } ? "bd.change" : "bd.upload"), () => _ = Upload(), 28);
            AutomationProperties.SetName(change, $"{GridKit.T(_url is { Length: > 0 } ? "bd.change" : "bd.upload")}: {_label}");
            _buttons.Children.Add(change);
            if (_url is { Length: > 0 })
            {
                var remove = GridKit.Outline("Icon.Trash2", GridKit.T("bd.remove"), () => _ = Remove(), 28);
                AutomationProperties.SetName(remove, $"{GridKit.T("bd.remove")}: {_label}");
                remove.Margin = new(6, 0, 0, 0);
                _buttons.Children.Add(remove);
            }
        }

        private async Task Upload()
        {
            AccKit.Say(_problem, null);
            // The message is cleared first, so cancelling the picker leaves no stale error behind.
            if (_view.PickFile() is not { } path)
                return;
            // A null type means the extension isn't an accepted picture type. Otherwise the type
            // is sent along with the bytes.
            if (SettingsRules.PictureType(path) is not { } type)
            {
                AccKit.Say(_problem, GridKit.T("bd.err.type"));
                return;
            }
            // 1048576 is 1024 × 1024 bytes. A file of exactly that size passes; one byte more is
            // refused.
            if (new FileInfo(path).Length > 1048576)   // At most 1 MB each.
            {
                AccKit.Say(_problem, GridKit.T("bd.err.size"));
                return;
            }
            try
            {
                var saved = await _view._api.PutPicture(_kind, await File.ReadAllBytesAsync(path), type);
                // The response key follows the kind. Any kind other than "logo" reads
                // signatureUrl.
                await Show((string?)saved[_kind == "logo" ? "logoUrl" : "signatureUrl"]);
            }
            catch (Exception ex) when (AccKit.Expected(ex)) { AccKit.Say(_problem, AccKit.Refusal(ex)); }
        }

        private async Task Remove()
        {
            AccKit.Say(_problem, null);
            try
            {
                // Deletes "/logo" or "/signature", then shows the empty slot only once the call
                // has succeeded.
                await _view._api.Delete($"/{_kind}");
                await Show(null);
            }
            catch (Exception ex) when (AccKit.Expected(ex)) { AccKit.Say(_problem, AccKit.Refusal(ex)); }
        }
    }
}
