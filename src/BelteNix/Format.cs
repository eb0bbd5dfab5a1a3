/*
 * Formats sizes and counts for display, showing a dash for zero or less.
 */
namespace BelteNix;

internal static class Format
{
    public static string Size(long bytes)
    {
        if (bytes <= 0) return "-";
        string[] units = ["B", "kB", "MB", "GB", "TB"];
        double v = bytes;
        int i = 0;
        // One division by 1024 per unit, capped at TB: 1536 becomes 1.5, printed "2 kB".
        for (; v >= 1024 && i < units.Length - 1; v /= 1024, i++) { }
        return i switch
        {
            0 => $"{(long)v} {units[i]}",
            1 => $"{v:0} {units[i]}",
            _ => $"{v:0.0} {units[i]}",
        };
    }

    public static string Count(int n) => n > 0 ? n.ToString("N0") : "-";
}
