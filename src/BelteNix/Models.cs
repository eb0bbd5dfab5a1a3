using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BelteNix;

/// <summary>
/// How certain it is that nothing the user wants is lost by clearing a group.
/// </summary>
public enum Risk
{
    /// <summary>Rebuilt on demand; clearing cannot lose anything.</summary>
    Safe,
    /// <summary>Rebuilt, but the next few uses are noticeably slower.</summary>
    Careful,
    /// <summary>Personal data - sign-ins, history, the things you were doing.</summary>
    Sensitive,
}

/// <summary>
/// The default value is Files, so items that do not set Special are treated as folder groups.
/// </summary>
public enum SpecialAction
{
    /// <summary>A folder (or several glob patterns) full of throwaway files.</summary>
    Files,
    /// <summary>The Recycle Bin, which is not a folder you can just delete.</summary>
    RecycleBin,
}

internal sealed class CleanPath
{
    /// <summary>A directory, environment variables already expanded.</summary>
    public required string Root { get; init; }
    /// <summary>The files to look at.</summary>
    public string Pattern { get; init; } = "*";
    /// <summary>Whether to walk into subfolders.</summary>
    public bool Recurse { get; init; } = true;
    /// <summary>File names (without directories) to leave alone.</summary>
    public string[] Keep { get; init; } = [];

    /// <summary>
    /// Any exception from the check, such as a malformed path, counts as not existing rather than
    /// aborting the catalog build.
    /// </summary>
    public bool Exists
    {
        get { try { return Directory.Exists(Root); } catch { return false; } }
    }
}

internal sealed class CleanItem
{
    public required string Id { get; init; }
    public required string Group { get; init; }
    public required string Name { get; init; }
    /// <summary>What will actually be gone, and whether anything comes back.</summary>
    public required string What { get; init; }
    public Risk Risk { get; init; }
    /// <summary>Checked by default. Sensitive groups never are.</summary>
    public bool DefaultOn { get; init; }
    public bool NeedsAdmin { get; init; }
    /// <summary>A browser must be closed or its profile files are locked.</summary>
    public string? CloseFirst { get; init; }
    public SpecialAction Special { get; init; }
    public IReadOnlyList<CleanPath> Paths { get; init; } = [];

    /// <summary>Nothing to show for it if the application is not installed at all.</summary>
    public bool Present => Special != SpecialAction.Files || Paths.Any(p => p.Exists);
}

internal sealed class ScanResult
{
    public required CleanItem Item { get; init; }
    public long Bytes { get; set; }
    public int Files { get; set; }
    /// <summary>Files that could not be measured (locked, access denied, IO error).</summary>
    public int Skipped { get; set; }
    /// <summary>Set when the size could not be read as a number at all.</summary>
    public string? Note { get; set; }
    /// <summary>
    /// A group of zero-byte files still counts as something to show.
    /// </summary>
    public bool HasAnything => Files > 0 || Bytes > 0;
    /// <summary>A special item such as the Recycle Bin, not a folder group.</summary>
    public bool IsSpecial => Item.Special != SpecialAction.Files;
}

internal sealed class CleanOutcome
{
    public required CleanItem Item { get; init; }
    public long Bytes { get; set; }
    public int Files { get; set; }
    /// <summary>Files in use or access denied - left in place, not passed off as a success.</summary>
    public int Locked { get; set; }
    /// <summary>Files whose removal failed for another reason; the messages are in Errors.</summary>
    public int Failed { get; set; }
    public List<string> Errors { get; } = [];
}
