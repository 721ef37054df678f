using System.IO;
using ZenroZo.Desktop.Accounts;
using ZenroZo.Desktop.Bills;
using ZenroZo.Desktop.Items;

namespace ZenroZo.Desktop.Settings;

public sealed partial class SyncBackupView
{
    /// <summary>
    /// The owner's copy of the shop's medicines and stock, as the workbook /import reads back.
    /// </summary>
    private async Task Backup()
    {
        if (_download is null || SaveTo($"zenrozo-backup-{ListPage.Today()}.xlsx") is not { } path)
        {
            return;
        }
        // Disabled while it runs, so a second click doesn't start a second download.
        _download.IsEnabled = false;
        try
        {
            var rows = (await ItemActions.AllPages(_api, "/stock")).Select(ItemActions.StockRow).ToList();
            using (var file = File.Create(path))
            {
                ItemActions.WriteXlsx(file, rows);
            }
            Tell(GridKit.T("sb.saved", ("n", rows.Count), ("file", Path.GetFileName(path))), true);
        }
        catch (Exception e) when (AccKit.Expected(e))
        {
            Tell(AccKit.Refusal(e), false);
        }
        // A file open in Excel can't be written over.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Tell(GridKit.T("sb.cantWrite", ("why", e.Message)), false);
        }
        finally
        {
            _download.IsEnabled = true;
        }
    }
}
