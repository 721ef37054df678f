using System.Text.RegularExpressions;
using ZenroZo.Desktop.Items;

namespace ZenroZo.Desktop.Bills;

/// <summary>Customers own helpers — phone check, sales-bill source labels.</summary>
public static class CustomerRules
{
    /// <summary>Display label for one bill source.</summary>
    public static string SourceWord(string source) =>
        Texts.Has("cu.src." + source) ? GridKit.T("cu.src." + source)
                                      : source.Replace('_', ' ');

    /// <summary>Ten digits starting 6-9, with an optional +91 / leading 0.</summary>
    public static readonly Regex MobileRe = new(@"^(\+?91|0)?[6-9]\d{9}$");
}
