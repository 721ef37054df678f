/*
 * Pins the SettingsRules helpers: when a drug licence's end date is reported, Indian
 * financial-year labels and the next year, the invoice-prefix and mobile patterns, and the staff
 * roles and their ranking.
 */
using ZenroZo.Desktop.Settings;

namespace ZenroZo.Tests;

public class SettingsTests
{
    [Fact]
    public void DrugLicenceIsToldOnlyWhenItsEndIsNear()
    {
        // An end date months away returns null, and so does a missing date.
        Assert.Null(SettingsRules.LicenceDue("2027-06-30", "2026-12-13"));
        Assert.Null(SettingsRules.LicenceDue(null, "2026-12-13"));
        // The tuple is (expired, days left): ten days ahead is not expired, the same day gives 0
        // and is not expired, and three days past is expired with −3.
        Assert.Equal((false, 10), SettingsRules.LicenceDue("2026-12-23", "2026-12-13"));
        Assert.Equal((false, 0), SettingsRules.LicenceDue("2026-12-13", "2026-12-13"));
        Assert.Equal((true, -3), SettingsRules.LicenceDue("2026-12-10", "2026-12-13"));
    }

    [Fact]
    public void ANewSeriesIsForThisOrNextYearWithAPlainPrefix()
    {
        // The year turns on 1 April, so 31 March 2026 still belongs to 2025-26.
        Assert.Equal("2025-26", SettingsRules.FinancialYear("2026-03-31"));
        Assert.Equal("2026-27", SettingsRules.FinancialYear("2026-04-01"));
        Assert.Equal("2027-28", SettingsRules.NextYear("2026-27"));
        // The two-digit tail wraps from 99 to 00.
        Assert.Equal("2099-00", SettingsRules.NextYear("2098-99"));
        Assert.Matches(SettingsRules.PrefixRe, "INV/26-27/");
        Assert.DoesNotMatch(SettingsRules.PrefixRe, "INV 26");
        Assert.DoesNotMatch(SettingsRules.PrefixRe, "INVOICE-2026");
    }

    [Fact]
    public void StaffAreAddedBelowTheOwnerByTheirMobile()
    {
        Assert.Equal(["manager", "cashier", "accountant"], SettingsRules.StaffRoles);
        Assert.True(SettingsRules.RoleAllowed["manager"] > SettingsRules.RoleAllowed["cashier"]);
        // Spaces are removed, the leading 0 is dropped and +91 is put in front.
        Assert.Equal("+919800000000", SettingsRules.Mobile(" 098000 00000"));
        // A number starting with 5 fails MobileRe even after Mobile shapes it.
        Assert.DoesNotMatch(SettingsRules.MobileRe, SettingsRules.Mobile("58000 00000"));
    }
}
