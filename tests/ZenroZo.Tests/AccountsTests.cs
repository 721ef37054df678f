/*
 * These tests check AccountRules, which imports bank statements and counts cash at day close.
 * ToTable takes a sheet of string rows, finds the header row below any title rows and maps columns
 * to roles by their header text. ToLines then takes that Mapping and turns each data row into a
 * line with an ISO date and amounts in paise. Other facts test the date and amount parsers and the
 * cash count on their own.
 */
using ZenroZo.Desktop.Accounts;

namespace ZenroZo.Tests;

public class AccountsTests
{
    [Fact]
    public void A_bank_statement_table_finds_its_columns_and_becomes_lines()
    {
        // The two title rows above the header must be stepped over. Amounts use comma grouping,
        // and the two data rows write their dates in different forms.
        List<List<string>> sheet =
        [
            ["State Bank of India", "", "", "", "", ""],
            ["Account 1234", "", "", "", "", ""],
            ["Txn Date", "Narration", "Ref No./Cheque No.", "Withdrawal Amt", "Deposit Amt", "Balance"],
            ["01/04/2024", "UPI  from  Asha", "UTR123", "", "1,575.00", "11,575.00"],
            ["02-Apr-2024", "Bank charges", "", "59.00", "", "11,516.00"],
            ["", "", "", "", "", ""],
            ["opening", "carried forward", "", "", "", ""],
        ];
        var table = AccountRules.ToTable(sheet);
        Assert.Equal("Txn Date", table.Header[0]);
        Assert.Equal(0, table.Mapping["date"]);
        Assert.Equal(1, table.Mapping["description"]);
        Assert.Equal(2, table.Mapping["reference"]);
        Assert.Equal(3, table.Mapping["debit"]);
        Assert.Equal(4, table.Mapping["credit"]);
        Assert.Equal(5, table.Mapping["balance"]);

        // ToLines returns the built lines and, separately, the numbers of the rows it could not
        // use.
        var (lines, skipped) = AccountRules.ToLines(table, table.Mapping);
        Assert.Equal(2, lines.Count);
        Assert.Equal("2024-04-01", (string?)lines[0]["lineDate"]);
        // Runs of spaces in the narration fold to single spaces.
        Assert.Equal("UPI from Asha", (string?)lines[0]["description"]);
        // "1,575.00" is rupees with commas, so it becomes 157500 paise. The empty withdrawal cell
        // reads as 0, not null.
        Assert.Equal(157500, (long)lines[0]["creditPaise"]!);
        Assert.Equal(0, (long)lines[0]["debitPaise"]!);
        Assert.Equal(5900, (long)lines[1]["debitPaise"]!);
        // An empty reference cell comes out null rather than an empty string.
        Assert.Null(lines[1]["reference"]);
        // The blank row is dropped by ToTable; the row with no date is reported by its number.
        Assert.Equal([3], skipped);
    }

    [Fact]
    public void One_amount_column_with_a_dr_cr_column_decides_the_side()
    {
        // This statement has no separate debit and credit columns: one Amount column, with a Dr/Cr
        // column naming the side.
        var table = AccountRules.ToTable([
            ["Date", "Description", "Amount", "Dr/Cr"],
            ["2024-04-05", "Cheque", "2,000", "DR"],
            ["2024-04-06", "Deposit", "500", "CR"],
        ]);
        Assert.Equal(3, table.Mapping["drcr"]);
        var (lines, _) = AccountRules.ToLines(table, table.Mapping);
        // "2,000" with DR gives 200000 debit paise, and "500" with CR gives 50000 credit paise.
        Assert.Equal(200000, (long)lines[0]["debitPaise"]!);
        Assert.Equal(50000, (long)lines[1]["creditPaise"]!);
    }

    [Fact]
    public void Bank_dates_and_amounts_read_in_the_forms_banks_write_them()
    {
        // ISO dates may leave the month and day unpadded.
        Assert.Equal("2024-04-03", AccountRules.ParseBankDate("2024-4-3"));
        // Slashed dates read day first and take a two-digit year, so 03/04/24 is 3 April 2024.
        Assert.Equal("2024-04-03", AccountRules.ParseBankDate("03/04/24"));
        Assert.Equal("2024-04-03", AccountRules.ParseBankDate("3-Apr-2024"));
        // Read day first, month 13 cannot exist, so the date is refused. An unknown month name is
        // refused the same way.
        Assert.Null(AccountRules.ParseBankDate("03/13/2024"));
        Assert.Null(AccountRules.ParseBankDate("3-Foo-2024"));

        // The result is paise with a sign of 1 or -1. The sign is -1 for parentheses, a leading
        // minus or a trailing Dr. A rupee sign and a Cr suffix are allowed. One decimal digit
        // counts as tenths, so "12,000.5" gives 1200050.
        Assert.Equal((157500L, 1), AccountRules.ParseBankAmount("1,575.00"));
        Assert.Equal((157500L, -1), AccountRules.ParseBankAmount("(1,575.00)"));
        Assert.Equal((157500L, -1), AccountRules.ParseBankAmount("-1575"));
        Assert.Equal((470675L, -1), AccountRules.ParseBankAmount("4,706.75 Dr"));
        Assert.Equal((1200050L, 1), AccountRules.ParseBankAmount("₹ 12,000.5 Cr"));
        // A zero amount, dashes, and three decimal places that paise cannot hold all give null.
        Assert.Null(AccountRules.ParseBankAmount("0.00"));
        Assert.Null(AccountRules.ParseBankAmount("--"));
        Assert.Null(AccountRules.ParseBankAmount("12.345"));
    }

    [Fact]
    public void Day_close_counts_notes_and_coins()
    {
        // Counted takes denominations in rupees mapped to how many of each, plus a loose amount
        // already in paise. 2×500 + 3×100 + 7×10 is ₹1370, which is 137000 paise, and adding 550
        // gives 137550. The four ₹2000 notes are left out of the expected sum.
        Assert.Equal(2 * 50000 + 3 * 10000 + 7 * 1000 + 550,
            AccountRules.Counted(new Dictionary<int, int> { [500] = 2, [100] = 3, [10] = 7, [2000] = 4 }, 550));
    }
}
