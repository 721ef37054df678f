namespace ZenroZo.Desktop.Update;

/// <summary>
/// Writes an unhandled failure to a small log file under the account, so it
/// can be looked at later.
/// </summary>
public static class CrashLog
{
    /// <summary>
    /// Settable so the log can be sent elsewhere.
    /// </summary>
    public static string File { get; set; } = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "ZenroZo", "logs", "zenrozo.log");

    // Past this size the log is moved aside.
    private const long Most = 1024 * 1024;

    public static void Write(System.Exception e)
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(File)!);
            // Above 1 MiB the current log replaces the previous .old file, so at most about 2 MiB
            // is kept.
            if (System.IO.File.Exists(File) && new System.IO.FileInfo(File).Length > Most)
            {
                System.IO.File.Move(File, File + ".old", overwrite: true);
            }

            System.IO.File.AppendAllText(File,
                $"{System.DateTimeOffset.Now:o} {Versions.CurrentText}{System.Environment.NewLine}{e}{System.Environment.NewLine}{System.Environment.NewLine}");
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // The log going is no reason to be lost too.
        }
    }
}
