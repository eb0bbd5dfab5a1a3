using System;
using System.Collections.Generic;
using System.IO;

namespace BelteNix;

/// <summary>
/// The ticks and the two options, kept across starts in settings.txt in AppInfo.DataDir as
/// "name=value" lines. A missing file gives the defaults.
/// </summary>
internal sealed class Settings
{
    private static string FilePath => Path.Combine(AppInfo.DataDir, "settings.txt");

    public int OlderThanDays { get; set; }
    public bool ToRecycleBin { get; set; }
    /// <summary>Set once a tick list has been saved, even an empty one.</summary>
    public bool HasTickList { get; private set; }
    public HashSet<string> Ticked { get; } = new(StringComparer.OrdinalIgnoreCase);

    public static Settings Load()
    {
        var settings = new Settings();
        if (!File.Exists(FilePath)) return settings;
        foreach (var line in File.ReadAllLines(FilePath))
        {
            int equals = line.IndexOf('=');
            if (equals < 0) continue;
            string value = line.Substring(equals + 1);
            switch (line.Substring(0, equals))
            {
                case "OlderThanDays":
                    int.TryParse(value, out var days);
                    settings.OlderThanDays = days;
                    break;
                case "ToRecycleBin":
                    settings.ToRecycleBin = value == bool.TrueString;
                    break;
                case "Ticked":
                    settings.HasTickList = true;
                    settings.Ticked.UnionWith(value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                    break;
            }
        }
        return settings;
    }

    public void Save(IEnumerable<string> tickedIds)
    {
        File.WriteAllLines(FilePath, new[]
        {
            "OlderThanDays=" + OlderThanDays,
            "ToRecycleBin=" + ToRecycleBin,
            "Ticked=" + string.Join(",", tickedIds),
        });
    }
}
