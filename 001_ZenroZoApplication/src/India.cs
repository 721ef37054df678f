namespace ZenroZo.Application;

// India runs on India time, whatever the machine is set to.
public static class India
{
    /// <summary>
    /// Windows and other systems name the zone differently; the lookup runs once and throws if
    /// neither id exists.
    /// </summary>
    static readonly TimeZoneInfo Zone = TimeZoneInfo.FindSystemTimeZoneById(
        OperatingSystem.IsWindows() ? "India Standard Time" : "Asia/Kolkata");

    public static DateTimeOffset Now(DateTimeOffset at) => TimeZoneInfo.ConvertTime(at, Zone);

    /// <summary>
    /// Invariant culture keeps digits and separators fixed whatever the machine's locale.
    /// </summary>
    public static string Today(DateTimeOffset at) =>
        Now(at).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}
