using System.Globalization;
using System.Text.RegularExpressions;
using Pelvolio.Desktop.Rules;
using ZenroZo.Desktop.Accounts;
using ZenroZo.Desktop.Bills;

namespace ZenroZo.Desktop.Settings;

/// <summary>The settings screens' lists and checks. No WPF here, so tests can call it.</summary>
public static class SettingsRules
{
    /// The document series the server keeps; the first is the default in the add form.
    public static readonly string[] DocTypes = ["sales_invoice", "bill_of_supply", "credit_note"];

    /// "2025-26" for a yyyy-MM-dd day in IST.
    public static string FinancialYear(string today) =>
        Pelvolio.Desktop.Rules.Settings.FinancialYear(new DateTimeOffset(
            DateTime.ParseExact(today[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture).AddHours(12), TimeSpan.FromHours(5.5)));

    /// "2025-26" → "2026-27".
    public static string NextYear(string fy)
    {
        var y = int.Parse(fy[..4], CultureInfo.InvariantCulture) + 1;
        return $"{y}-{((y + 1) % 100).ToString("00", CultureInfo.InvariantCulture)}";
    }

    /// A GST invoice number holds only letters, digits, '-' and '/'; the prefix fits its 11-wide box.
    public static readonly Regex PrefixRe = new(@"^[A-Za-z0-9/-]{0,11}$");

    /// The billing site shares the help page's host; payment and receipt paths are joined to it.
    public static string BillingWeb(Uri helpPage) => helpPage.GetLeftPart(UriPartial.Authority);

    public static readonly string[] StaffRoles = Permissions.AssignableRoles;

    public static readonly IReadOnlyDictionary<string, int> RoleAllowed =
        StaffRoles.ToDictionary(r => r, r => Permissions.Of(r).Count);

    /// "+91XXXXXXXXXX" when it reads as an Indian mobile, else the text as typed (trimmed).
    public static string Mobile(string text) => Pelvolio.Desktop.Rules.India.NormalizeIndianMobile(text) ?? text.Trim();

    public static readonly Regex MobileRe = CustomerRules.MobileRe;

    // Keys of settings.items, by section; allowNegativeStock sits beside items in settings.
    public static readonly string[] MedicineSwitches = ["rack", "packs", "batches", "showProfit"];
    public static readonly string[] StockSwitches = ["keepStock", "lowStock", "allowNegativeStock"];
    public static readonly string[] CounterSwitches = ["saleFromMrp", "partyRate", "includeTax"];

    /// Activity log entity types; "" is every kind.
    public static readonly string[] Kinds =
        ["", "invoice", "product", "party", "purchase", "stock", "payment", "expense", "member", "business", "branch", "series"];

    /// An audit action in words; one without a text is shown as it came, "_" and "." as spaces.
    public static string ActionWord(string action) =>
        Texts.Has("al.a." + action) ? Texts.T("al.a." + action) : action.Replace('_', ' ').Replace('.', ' ');

    /// The content type for an invoice picture, null when the file isn't one the server takes.
    public static string? PictureType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".webp" => "image/webp",
        _ => null,
    };

    public static int? DiscountBp(string text) => BillRules.DiscountBp(text);

    /// Days within which the drug licence's end is told.
    private const int LicenceNotice = 30;

    /// Null when there's no (readable) date or the end is more than 30 days off; else whether it
    /// has ended and the days left (negative once past).
    public static (bool Ended, int Days)? LicenceDue(string? due, string today)
    {
        if (!DateOnly.TryParseExact(due, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var end)) return null;
        var days = end.DayNumber - DateOnly.ParseExact(today[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture).DayNumber;
        return days > LicenceNotice ? null : (days < 0, days);
    }

    // Coded identities are checked upper-cased (BillDesignView.Upper).
    public static readonly Regex PanRe = new(@"^[A-Z]{5}[0-9]{4}[A-Z]$");
    public static readonly Regex FssaiRe = new(@"^[0-9]{14}$");
    public static readonly Regex UdyamRe = AccountRules.UdyamRe;
    public static readonly Regex DrugLicenceRe = new(@"^[A-Z0-9][A-Z0-9/ .-]{2,39}$");
    public static readonly Regex UpiRe = new(@"^[A-Za-z0-9._-]{2,}@[A-Za-z][A-Za-z0-9.-]+$");
    public static readonly Regex BankNoRe = AccountRules.AccountNoRe;
    public static readonly Regex IfscRe = AccountRules.IfscRe;
    public static readonly Regex PhoneRe = new(@"^\+?[0-9][0-9 -]{4,18}[0-9]$");
    public static readonly Regex EmailRe = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
    public static readonly Regex PincodeRe = new(@"^[1-9][0-9]{5}$");
}
