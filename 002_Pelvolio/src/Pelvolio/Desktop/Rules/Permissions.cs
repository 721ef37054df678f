/*
 * Defines the permission keys, the fixed permission set of each role preset, and access items that
 * bundle keys into switches grouped by area. Of lists a preset's keys in the order of All, and
 * StateOf tells how fully a given permission set covers one item, so a switch can show as fully,
 * partly or not held.
 */
namespace Pelvolio.Desktop.Rules;

/// <summary>Engine 2025-07-01 — fixed role presets plus access items that
/// bundle permissions into grantable switches, grouped by area.
/// </summary>
public sealed record AccessItem(
    string Key, IReadOnlyList<string> Permissions, bool Care = false);
/// <summary>
/// Pairs an area key with its items; an item is fully held only when the set has every one of its
/// permissions, as StateOf counts.
/// </summary>
public sealed record AccessGroup(string Key, IReadOnlyList<AccessItem> Items);

public static class Permissions
{
    /// <summary>
    /// Master list and ordering of every permission key; the owner preset copies it whole and Of
    /// reports keys in this order.
    /// </summary>
    public static readonly string[] All =
    [
        "business.view", "business.update", "branch.manage", "member.view", "member.manage",
        "series.manage", "audit.view",
        "product.view", "product.manage", "product.cost.view",
        "party.view", "party.manage", "party.balance.manage",
        "stock.view", "stock.adjust",
        "sales.view", "sales.create", "sales.finalize", "sales.cancel",
        "sales.return", "sales.edit", "sales.delete", "quote.manage", "order.manage", "payroll.manage",
        "sales.rate.override", "sales.discount.override", "payment.create",
        "purchase.view", "purchase.manage",
        "report.view", "report.export", "expense.manage", "dayclose.approve",
        "bank.view", "bank.manage"
    ];

    /// <summary>
    /// Lists three of the four presets; owner is not among them.
    /// </summary>
    public static readonly string[] AssignableRoles = ["manager", "cashier", "accountant"];
    public static readonly string[] Base = ["business.view"];
    /// <summary>
    /// Every preset includes business.view. Manager holds 30 of the 36 keys, lacking
    /// business.update, member.manage, sales.edit, sales.delete, payroll.manage and bank.manage.
    /// Cashier holds nine, with no cancel, return or override key.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> Roles =
        new()
        {
            ["owner"] = [.. All],
            ["manager"] =
            [
                "business.view", "branch.manage", "member.view", "series.manage", "audit.view", "product.view",
                "product.manage", "product.cost.view", "party.view", "party.manage",
                "party.balance.manage", "stock.view", "stock.adjust", "sales.view",
                "sales.create", "sales.finalize", "sales.cancel", "sales.return",
                "quote.manage", "order.manage", "sales.rate.override",
                "sales.discount.override", "payment.create", "purchase.view",
                "purchase.manage", "report.view", "report.export", "expense.manage",
                "dayclose.approve", "bank.view"
            ],
            ["cashier"] =
            [
                "business.view", "product.view", "party.view", "party.manage",
                "stock.view", "sales.view", "sales.create", "sales.finalize", "payment.create"
            ],
            ["accountant"] =
            [
                "business.view", "member.view", "audit.view", "product.view",
                "product.cost.view", "party.view", "stock.view", "sales.view",
                "purchase.view", "report.view", "report.export", "bank.view", "bank.manage"
            ]
        };
    /// <summary>
    /// Filters All rather than the role's set, giving a stable order; a role missing from Roles
    /// makes the dictionary indexer throw KeyNotFoundException.
    /// </summary>
    public static IReadOnlyList<string> Of(string role) =>
        All.Where(Roles[role].Contains).ToList();

    // ---- sub-permissions: per item, every key must hold ----
    public static readonly AccessGroup[] Groups =
    [
        new("billing",
        [
            new("makeBills", ["sales.create", "sales.finalize"]),
            new("billHistory", ["sales.view"]),
            new("priceOnBill", ["sales.rate.override", "sales.discount.override"], Care: true),
            new("editBill", ["sales.edit"], Care: true),
            new("deleteBill", ["sales.cancel", "sales.delete"], Care: true),
            new("returns", ["sales.return"]),
            new("quotes", ["quote.manage"]),
            new("orders", ["order.manage"])
        ]),
        new("peopleItems",
        [
            new("seeParties", ["party.view"]),
            new("editParties", ["party.manage"]),
            new("partyMoney", ["party.balance.manage"], Care: true),
            new("seeItems", ["product.view", "stock.view"]),
            new("editItems", ["product.manage"]),
            new("stock", ["stock.adjust"]),
            new("purchase", ["purchase.view", "purchase.manage"])
        ]),
        new("money",
        [
            new("payments", ["payment.create"]),
            new("expenses", ["expense.manage"]),
            new("banks", ["bank.view", "bank.manage"], Care: true),
            new("reports", ["report.view", "report.export"]),
            new("dayClose", ["dayclose.approve"])
        ]),
        new("owner",
        [
            new("costProfit", ["product.cost.view"], Care: true),
            new("payroll", ["payroll.manage"], Care: true),
            new("staffAccess", ["member.view", "member.manage"], Care: true),
            new("settings", ["business.update", "branch.manage", "series.manage", "audit.view"], Care: true)
        ])
    ];

    /// <summary>
    /// Flattened in group order. Across all items each key of All appears exactly once, except
    /// business.view, the only Base entry, which no item carries.
    /// </summary>
    public static readonly AccessItem[] Items = Groups.SelectMany(g => g.Items).ToArray();

    /// <summary>all | some | none for how many of the item's permissions the set holds.</summary>
    public static string StateOf(AccessItem item, IReadOnlySet<string> set)
    {
        // Example: seeItems against a set holding only product.view gives 1 of 2, so "some".
        int held = item.Permissions.Count(set.Contains);
        // An item with no permissions counts as "all", since zero held equals zero required.
        return held == item.Permissions.Count ? "all" : held > 0 ? "some" : "none";
    }
}
