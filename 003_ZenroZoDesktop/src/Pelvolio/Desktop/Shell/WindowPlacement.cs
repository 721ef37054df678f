/*
 * Works out the restored window rectangle: the wanted size where the work area has room, or a
 * smaller size otherwise, centred in the work area.
 */
using System;
using System.Windows;

namespace Pelvolio.Desktop.Shell;

internal static class WindowPlacement
{
    public static readonly Size Wanted = new Size(1366, 820);
    public static readonly Size Least = new Size(1024, 640);

    public static Rect Normal(Rect workArea)
    {
        // When the wanted size does not fit, 90% of the room is used, but never below the least
        // size and never beyond the room. So a 1280-wide area gives 1152, and a 900-wide one gives
        // 900.
        double Fit(double want, double least, double room) =>
            want <= room
                ? want
                : Math.Min(Math.Max(room * 0.9, least), room);

        var width = Fit(Wanted.Width, Least.Width, workArea.Width);
        var height = Fit(Wanted.Height, Least.Height, workArea.Height);
        return new Rect(
            /* The odd pixel goes to the right and to the bottom. */
            workArea.X + Math.Floor((workArea.Width - width) / 2),
            workArea.Y + Math.Floor((workArea.Height - height) / 2),
            width,
            height);
    }
}
