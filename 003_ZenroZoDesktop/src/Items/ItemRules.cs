using System.Globalization;
using System.Text.RegularExpressions;

namespace ZenroZo.Desktop.Items;

/// <summary>The item screens' own rules.</summary>
public static partial class ItemRules
{
    /// <summary>
    /// Up to eleven whole digits and three decimals. Compared in text, so precision never meets float.
    /// </summary>
    [GeneratedRegex(@"^[0-9]{1,11}(\.[0-9]{1,3})?$")]
    private static partial Regex QtyText();

    /// <summary>Whether the text is a sellable quantity: positive, in range, and exact.</summary>
    public static bool IsQty(string text) =>
        QtyText().IsMatch(text.Trim()) &&
        decimal.Parse(text.Trim(), CultureInfo.InvariantCulture) > 0m;
}
