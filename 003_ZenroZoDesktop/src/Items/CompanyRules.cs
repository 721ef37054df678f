namespace ZenroZo.Desktop.Items;

/// <summary>Pure derivation rules for the company-items list. Deliberately
/// persistence-free &amp; UI-framework-free, so it is unit-testable without
/// any store or UI involvement.</summary>
public static class CompanyRules
{
    /// <summary>The advice headline key for a company bucket, computed from
    /// raw integers: "reorder" when anything is low or out, otherwise
    /// "expiring" when anything is expiring, otherwise "fine".</summary>
    public static string AdviceKey(long low, long out_, long expiring)
    {
        // Low and out are summed, so either one alone forces "reorder" and it outranks expiring
        // stock. Negative counts can cancel here: low 2 with out -2 falls through to the expiring
        // check.
        if (low + out_ > 0) return "reorder";
        if (expiring > 0) return "expiring";
        return "fine";
    }

    /// <summary>The "N low · M out" vocabulary, built from the localized
    /// words for the "co.lowN"/"co.outN" keys and joined " · "
    /// (space-middot-space). Renders "—" when both are zero.</summary>
    public static string LowOut(long low, long out_, System.Func<string, long, string> word)
    {
        System.Collections.Generic.List<string> parts = new();
        // Zero or negative counts add no part, so 3 low and 0 out renders just the "co.lowN" word
        // without a separator.
        if (low > 0) parts.Add(word("co.lowN", low));
        if (out_ > 0) parts.Add(word("co.outN", out_));
        // With both parts present the text is "low · out", low always first.
        return parts.Count > 0 ? string.Join(" · ", parts) : "—";
    }
}
