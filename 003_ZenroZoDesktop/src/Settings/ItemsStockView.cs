/*
 * Shows the business's item and stock options as on/off switches, loads their state from the
 * server when the control loads, and patches them back on save. Every switch except
 * "allowNegativeStock" is stored under settings.items; that one sits directly in settings. After
 * each load and save the switch states are recorded as a baseline, and the save line is marked
 * dirty only while the current states differ from it. Without "business.view" a no-access card is
 * shown; without "business.update" the switches are disabled and a read-only footer replaces the
 * save line.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using ZenroZo.Application;
using ZenroZo.Desktop.Accounts;
using ZenroZo.Desktop.Bills;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Shell;

namespace ZenroZo.Desktop.Settings;

/// <summary>
/// Business settings → Items & stock — which
/// extra buttons appear on the item page, the low-stock rule, and what the counter asks
/// at the bill. All <c>business.settings.items</c>.
/// </summary>
public sealed class ItemsStockView : UserControl
{
    private readonly ShellView _shell;
    private readonly ShopServer _api;
    private readonly SaveLine _save;
    /// <summary>
    /// Snapshot and Fill both walk this dictionary, so each position in the snapshot string keeps
    /// meaning the same switch between calls.
    /// </summary>
    private readonly Dictionary<string, SwitchRow> _switches = new();

    /// <summary>
    /// Copy of settings.items as last loaded or saved, so Save writes back keys this page has no
    /// switch for.
    /// </summary>
    private JsonObject? _items;
    /// <summary>
    /// Null until a load finishes, so any Changed raised while Fill sets the switches leaves Dirty
    /// alone.
    /// </summary>
    private string? _first;

    public ItemsStockView(ShellView shell)
    {
        _shell = shell;
        _api = shell.Api;
        foreach (var b in SettingsRules.MedicineSwitches.Concat(SettingsRules.StockSwitches)
                     .Concat(SettingsRules.CounterSwitches))
        {
            var sw = new SwitchRow(GridKit.T("is." + b), GridKit.T("is." + b + ".hint"), false);
            sw.Changed += _ => Changed();
            _switches[b] = sw;
        }
        _save = new SaveLine(() => Save());
        Content = Build();
        Loaded += async (_, _) => await Fill();
    }

    private bool CanEdit => _shell.Info?.Can("business.update") == true;

    private UIElement Build()
    {
        UIElement[] Of(string[] keys) => keys.Select(b => (UIElement)_switches[b]).ToArray();
        if (_shell.Info?.Can("business.view") != true)
            return GridKit.Card(GridKit.Words(GridKit.T("rp.noAccess"), 13, GridKit.B("Ink2")), new Thickness(14));
        foreach (var s in _switches.Values) s.IsEnabled = CanEdit;
        var heading = GridKit.Words(GridKit.T("st.itemsStock"), 15,
            GridKit.B("Ink"), FontWeights.Bold);
        heading.Margin = new Thickness(0, 0, 0, 8);
        return ListPage.Screen(
            heading,
            SettingsKit.Columns(
                [SettingsKit.Section(GridKit.T("is.medicines"), GridKit.T("is.medicinesHint"),
                    Of(SettingsRules.MedicineSwitches))],
                [SettingsKit.Section(GridKit.T("is.stock"), GridKit.T("is.stockHint"),
                     Of(SettingsRules.StockSwitches)),
                 SettingsKit.Section(GridKit.T("is.billing"), null,
                     Of(SettingsRules.CounterSwitches))],
                CanEdit ? _save : SettingsKit.ReadOnly()));
    }

    /// <summary>
    /// One character per switch, e.g. on, off, on gives "101".
    /// </summary>
    private string Snapshot() => string.Concat(_switches.Values.Select(s => s.On ? '1' : '0'));
    private void Changed()
    {
        if (_first != null) _save.Dirty = Snapshot() != _first;
    }

    private async Task Fill()
    {
        try
        {
            var s = (await _api.Get(""))["business"]?["settings"];
            // Cleared before switches are set so they are not compared with a stale baseline.
            _first = null;
            _items = s?["items"]?.DeepClone() as JsonObject ?? new JsonObject();
            // A missing or non-true value leaves the switch off.
            foreach (var (b, sw) in _switches)
                sw.On = b == "allowNegativeStock"
                    ? ((bool?)s?["allowNegativeStock"]) == true
                    : ((bool?)_items[b]) == true;
            _first = Snapshot();
            _save.Dirty = false;
        }
        catch (Exception e) when (AccKit.Expected(e)) { _save.Error(GridKit.T("rp.failed")); }
    }

    private async Task Save()
    {
        // Without a successful load there is nothing to merge into, so saving does nothing.
        if (_items is null) return;
        // Edits go to a clone, so a failed patch leaves _items as the last accepted state.
        var items = (JsonObject)_items.DeepClone();
        foreach (var (b, sw) in _switches)
            if (b != "allowNegativeStock") items[b] = sw.On;
        _save.Busy = true;
        try
        {
            await _api.Patch("", new JsonObject
            {
                ["settings"] = new JsonObject
                {
                    ["items"] = items,
                    // the flat switch is not inside items — written beside it.
                    ["allowNegativeStock"] = _switches["allowNegativeStock"].On,
                },
            });
            _items = items;
            // The saved states become the new baseline for later change checks.
            _first = Snapshot();
            _save.Done(GridKit.T("st.saved"));
        }
        catch (Exception e) when (AccKit.Expected(e)) { _save.Error(AccKit.Refusal(e)); }
        finally { _save.Busy = false; }
    }
}
