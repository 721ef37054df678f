namespace ZenroZo.Desktop.Items;

/// <summary>Display logic for salt results — pricing range and the saving shown between brands.</summary>
public static class SaltRules
{
    /// <summary>Price range across a salt's brands; a single figure when all brands cost the same.</summary>
    public static string PriceRange(long min, long max) => min == max
        ? MedicineRules.Rupees(min)
        : $"{MedicineRules.Rupees(min)} – {MedicineRules.Rupees(max)}";

    /// <summary>Saving between the cheapest and the most expensive brand:
    /// the rupee difference and the percentage of the top price. Null when there
    /// is no positive saving to show.</summary>
    public static (long Rupees, long Percent)? Saving(long min, long max)
    {
        // Equal prices or a min above max give no saving, so the caller shows nothing.
        if (max <= min) return null;
        var diff = max - min;
        // Decimal keeps the fraction before rounding, and halves round up. For example, min 5 and
        // max 8 give diff 3 and 37.5%, shown as 38.
        return (diff, (long)Math.Round(diff * 100m / max, MidpointRounding.AwayFromZero));
    }
}
