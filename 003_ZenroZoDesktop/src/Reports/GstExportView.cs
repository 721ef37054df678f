/*
 * Builds the GST export screen: a header with a return-period picker and one row per export file,
 * each with a download button. The rows come from the Files table, and rows marked purchase-gated
 * are shown only with purchase.view permission. The picker keeps the chosen period in _period, and
 * each button awaits Make for its file key. PickPath asks for a save location, _problem holds an
 * error line shown above the list, and the small static helpers turn paise values in JSON into
 * rupee text for tax columns.
 */
namespace ZenroZo.Desktop.Reports;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Text.Json.Nodes;
using ZenroZo.Application;
using ZenroZo.Desktop.Bills;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Shell;
using ZenroZo.Desktop.Ui;

/// <summary>GST returns: one source file per return, CSV or, for GSTR-1, JSON.</summary>
public sealed partial class GstExportView : UserControl {
    // (key, wording, hint, json?, purchase-gated?)
    static readonly (string Key, string Label, string Hint, bool Json, bool Needs)[] Files = [
        ("sales", "gr.x.sales", "gr.x.salesHint", false, false),
        ("creditNotes", "gr.x.creditNotes", "gr.x.creditNotesHint", false, false),
        ("purchases", "gr.x.purchases", "gr.x.purchasesHint", false, true),
        ("debitNotes", "gr.x.debitNotes", "gr.x.debitNotesHint", false, true),
        ("gstr3b", "gr.x.gstr3b", "gr.x.gstr3bHint", false, true),
        ("gstr2", "gr.x.gstr2", "gr.x.gstr2Hint", false, true),
        ("gstr1", "gr.x.gstr1", "gr.x.gstr1Hint", true, false),
    ];

    readonly ShellView _shell;
    readonly ShopServer _api;
    string _period;
    /// <summary>
    /// Replaceable save-path prompt that returns null when the dialog is cancelled. The extension
    /// check is case-sensitive, so "gstr1.json" gets the JSON filter but "GSTR1.JSON" gets the CSV
    /// one.
    /// </summary>
    public Func<string, string?> PickPath { get; set; } = name => {
        var d = new Microsoft.Win32.SaveFileDialog { FileName = name, Filter = name.EndsWith(".json", StringComparison.Ordinal) ? "JSON|*.json" : "CSV|*.csv" };
        return d.ShowDialog() == true ? d.FileName : null;
    };
    /// <summary>
    /// Starts collapsed and is placed at the top of the body, above the file list.
    /// </summary>
    readonly TextBlock _problem = new() { FontSize = 13, Foreground = GridKit.Hex("#b3261e"), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new(0, 0, 0, 8) };

    public GstExportView(ShellView shell) {
        // The period starts at ReportRules.LastReturnPeriod for today, and the combo opens on it.
        _shell = shell; _api = shell.Api; _period = ReportRules.LastReturnPeriod(ListPage.Today());
        Content = Build();
    }

    UIElement Build() {
        // A null Info counts as no permission, so the whole screen becomes a single no-access card
        // with no header.
        if (_shell.Info?.Can("report.export") != true) return GridKit.Card(GridKit.Words(GridKit.T("rp.noAccess"), 13, GridKit.B("Ink2")), new(14));
        var header = new DockPanel { Margin = new(0, 0, 0, 8) };
        header.Children.Add(GridKit.Docked(GridKit.Words(GridKit.T("gr.export"), 15, GridKit.B("Ink"), FontWeights.Bold), Dock.Left, new(0, 0, 12, 0)));
        // Picking a period only updates _period; the rows are not rebuilt.
        var period = ListPage.Combo(GridKit.T("gr.returnPeriod"),
            ReportRules.ReturnPeriods(ListPage.Today()).ToArray(), _period, k => { _period = k; });
        period.Width = 190; header.Children.Add(GridKit.Docked(period, Dock.Left));
        // The empty Border is the DockPanel's last child, so it fills the leftover width and keeps
        // the title and picker packed to the left.
        header.Children.Add(new Border());

        var list = new StackPanel();
        // Without purchase.view, or with a null Info, only sales, creditNotes and gstr1 are listed
        // (three of the seven).
        foreach (var f in Files.Where(f => !f.Needs || _shell.Info?.Can("purchase.view") == true)) {
            var row = new DockPanel { Margin = new(16, 10, 16, 10) };
            var done = new ContentControl { Focusable = false, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 10, 0) };
            var key = f.Key; var button = GridKit.Outline("Icon.Download", f.Json ? "JSON" : "CSV", () => { }, 28);
            // The button is disabled while Make runs, so a second click can't start another
            // export. A true result adds the check icon, and nothing clears it if a later run
            // returns false.
            AutomationProperties.SetName(button, GridKit.T(f.Label) + " " + (f.Json ? "JSON" : "CSV")); button.Click += async (_, _) => { button.IsEnabled = false; if (await Make(key)) done.Content = new Icon { Data = GridKit.Shape("Icon.CircleCheck"), Size = 16, Foreground = GridKit.B("Sales") }; button.IsEnabled = true; };
            row.Children.Add(GridKit.Docked(button, Dock.Right));
            // Docking order matters: the button is docked right first, so it sits at the far right
            // with the check slot to its left.
            row.Children.Add(GridKit.Docked(done, Dock.Right));
            var mark = new Border {
                Width = 32, Height = 32, CornerRadius = new(16), Background = GridKit.B("MedSoft"), Margin = new(0, 0, 12, 0),
                Child = new Icon { Data = GridKit.Shape(f.Json ? "Icon.FileJson" : "Icon.FileSpreadsheet"), Size = 16, Foreground = GridKit.B("MedStrong"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            row.Children.Add(GridKit.Docked(mark, Dock.Left));
            var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            words.Children.Add(GridKit.Words(GridKit.T(f.Label), 13.5, GridKit.B("Ink"), FontWeights.SemiBold));
            words.Children.Add(GridKit.Words(GridKit.T(f.Hint), 12.5, GridKit.B("Ink2")));
            // Added last, the text stack fills the width between the icon and the button.
            row.Children.Add(words);
            list.Children.Add(new Border { Child = row, BorderBrush = GridKit.B("Line"), BorderThickness = new(0, 0, 0, 1) });
        }
        var note = GridKit.Words(GridKit.T("gr.x.note"), 12, GridKit.B("Ink2")); note.TextWrapping = TextWrapping.Wrap; note.Margin = new(0, 8, 0, 0);

        var body = new StackPanel();
        body.Children.Add(_problem);
        body.Children.Add(GridKit.Card(list));
        body.Children.Add(note);
        return ListPage.Screen(header, new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    }

    static string R(long paise) => GstRules.RupeesText(paise);
    /// <summary>
    /// Reads property k of n, passing null on through Js.Whole when n itself is null.
    /// </summary>
    static long W(JsonNode n, string k) => Js.Whole(n?[k]);
    static readonly string[] TaxHeads = ["Taxable value", "IGST", "CGST", "SGST/UTGST", "Cess"];
    /// <summary>
    /// Gives the four tax amounts in the order of TaxHeads after "Taxable value", each read as
    /// paise and formatted by R.
    /// </summary>
    static string[] Heads4(JsonNode h) => [R(W(h, "igstPaise")), R(W(h, "cgstPaise")), R(W(h, "sgstPaise")), R(W(h, "cessPaise"))];
}
