/*
 * Turns a plain yyyy-MM-dd day and an ISO timestamp into display text, using its own English month
 * names or the hi-IN culture; a timestamp is passed through India.Now before formatting.
 */
using System.Globalization;

namespace ZenroZo.Desktop;

/// Dates and times the way a person reads them, in English or in Hindi.
public static class Words
{
    private static readonly string[] Months = ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sept", "Oct", "Nov", "Dec"];

    private static DateTimeOffset InIndia(string iso) =>
        ZenroZo.Application.India.Now(DateTimeOffset.Parse(iso, CultureInfo.InvariantCulture));

    public static string Date(string day, bool hindi)
    {
        // Anything not exactly yyyy-MM-dd throws a FormatException here.
        var d = DateTime.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (!hindi) return $"{d.Day} {Months[d.Month - 1]} {d.Year}";
        return d.ToString("d MMM yyyy", CultureInfo.GetCultureInfo("hi-IN"));
    }

    public static string Time(string iso, bool hindi) =>
        InIndia(iso).ToString("h:mm tt", CultureInfo.GetCultureInfo(hindi ? "hi-IN" : "en-IN"));
}
