using System.Windows.Controls;
using ZenroZo.Desktop.Shell;

namespace ZenroZo.Desktop.Items;

/// <summary>The add/edit medicine form: a new medicine without a product id, that product's edit with one.</summary>
public sealed class AddMedicineView : UserControl
{
    private readonly ShellView _shell;
    private readonly string? _productId;

    public AddMedicineView(ShellView shell, string? productId = null)
    {
        _shell = shell;
        _productId = productId;
        Content = GridKit.Empty(GridKit.T(_productId is null ? "am.title" : "am.editTitle"));
    }
}
