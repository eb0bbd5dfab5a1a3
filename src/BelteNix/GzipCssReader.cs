namespace BelteNix;

/// <summary>
/// A plain stand-in for the reader of the report's hidden stylesheet: it decodes nothing and gives
/// no stylesheet, so the report is written whole, without styling.
/// </summary>
internal static class GzipCssReader
{
    public static string Read() => "";
}
