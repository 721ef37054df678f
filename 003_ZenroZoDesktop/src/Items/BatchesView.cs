using System.Windows.Controls;
using ZenroZo.Desktop.Shell;

namespace ZenroZo.Desktop.Items;

/// <summary>The expiry tracker: every batch by how long it has left.</summary>
public sealed class BatchesView : UserControl
{
    private readonly ShellView _shell;

    public BatchesView(ShellView shell)
    {
        _shell = shell;
        Content = GridKit.Empty(GridKit.T("xp.title"));
    }
}
