namespace ZenroZo.Desktop.Items;

/// <summary>A code's bars: one '0' or '1' per module, narrowest bar one module wide.</summary>
public sealed record Bars(string Bits);

/// <summary>Code 128 for the shelf labels, through ZXing.</summary>
public static class Barcode
{
    /// <summary>The bars of a code, or null when Code 128 can't carry it (empty, too long, not ASCII).</summary>
    public static Bars? BarsFor(string code)
    {
        // ZXing draws an empty code as start, check and stop alone: no code to scan.
        if (code.Length == 0) return null;
        try { return new Bars(string.Concat(new ZXing.OneD.Code128Writer().encode(code).Select(b => b ? '1' : '0'))); }
        catch (ArgumentException) { return null; }
    }
}
