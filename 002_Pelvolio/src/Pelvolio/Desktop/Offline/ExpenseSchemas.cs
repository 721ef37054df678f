/*
 * Defines the rules for recording a branch expense in whole paise, with category and payment mode
 * taken from fixed lists.
 */
using System.Text.Json.Nodes;

namespace Pelvolio.Desktop.Offline;

public static class ExpenseSchemas
{
    public static readonly string[] Categories =
        { "rent", "salary", "electricity", "transport", "tea_snacks", "repairs", "internet_phone", "packing", "other" };

    public static readonly Z Create = Z.Object(new (string, Z)[]
    {
        ("branchId", Z.Uuid()),
        ("expenseDate", Z.IsoDate()),
        ("category", Z.Enum(Categories)),
        ("amountPaise", Z.Number(c => c.Int().Min(1, "Enter the amount").Max(10_000_000_000))),
        ("mode", Z.Enum(PartySchemas.PaymentModes)),
        ("paidTo", Z.String(c => c.Trim().Max(80)).Optional()),
        ("note", Z.String(c => c.Trim().Max(300)).Optional()),
    }, false).SuperRefine((v, add) =>
    {
        // The other category needs a note that is neither missing nor empty. Every other category
        // accepts no note.
        if ((string?)v?["category"] == "other" && string.IsNullOrEmpty((string?)v["note"]))
            add("note", "Write what it was for");
    });
}
