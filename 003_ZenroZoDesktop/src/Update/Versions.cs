using System.Reflection;

namespace ZenroZo.Desktop.Update;

/// <summary>The build's own version and whether it is a distributable build.</summary>
public static class Versions
{
    /// <summary>
    /// With no version stamped the build reads as 0.0.0.
    /// </summary>
    public static Version Current =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);

    public static string CurrentText =>
        $"{Current.Major}.{Current.Minor}.{Math.Max(Current.Build, 0)}";

    /// <summary>False for an everyday build made while working.</summary>
    public static bool IsRelease =>
        Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion is { } informational
        && !informational.Contains("-dev", StringComparison.Ordinal);
}
