/*
 * Builds the catalogue of cleanable groups for this machine, each a CleanItem that names folders,
 * file patterns, a risk level and sometimes a process to close first. Build runs three lazy
 * generators in turn: fixed Windows locations, browser profiles and application caches. The
 * browser step finds Chromium profiles by their Preferences file and treats every Firefox profile
 * folder as a profile. Folder paths come from the current user's special folders, read again on
 * every access. The Present filter then drops file groups with no existing folder but keeps
 * special actions such as the Recycle Bin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BelteNix;

internal static class CleanerCatalog
{
    // (name, folder under %LOCALAPPDATA%, process to close first)
    private static readonly (string name, string rel, string process)[] Chromium =
    {
        ("Microsoft Edge", @"Microsoft\Edge\User Data",                    "msedge"),
        ("Google Chrome",  @"Google\Chrome\User Data",                     "chrome"),
        ("Brave",          @"BraveSoftware\Brave-Browser\User Data",       "brave"),
        ("Vivaldi",        @"Vivaldi\User Data",                           "vivaldi"),
    };

    private static string Env(string name) => Environment.GetEnvironmentVariable(name) ?? "";
    /// <summary>
    /// These are expression-bodied, so each read asks the OS again and nothing is cached between
    /// Build calls.
    /// </summary>
    private static string Local    => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static string Roaming  => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    private static string ProgramData => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    private static string WinDir   => Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    /// <summary>The full list, already filtered to what exists on this machine.</summary>
    public static IReadOnlyList<CleanItem> Build()
    {
        // The order of the AddRange calls sets the order of the final list: Windows groups first,
        // then browsers, then applications.
        var all = new List<CleanItem>();
        // AddRange runs the lazy iterator to its end, so every directory probe in the generators
        // happens here and not when the list is read later.
        all.AddRange(Windows());
        all.AddRange(Browsers());
        all.AddRange(Applications());
        // Present keeps an item with a special action whatever its paths are, and a file item only
        // if at least one Root exists as a directory. For example, Teams with only the Roaming
        // Cache folder on disk stays in the list with all four of its paths, missing ones
        // included.
        return all.Where(i => i.Present).ToList();
    }

    // ---------------------------------------------------------------- Windows

    private static IEnumerable<CleanItem> Windows()
    {
        // Pattern defaults to "*" and Recurse to true, so the whole temp tree is in scope.
        yield return new CleanItem
        {
            Id = "win.temp.user", Group = "Windows", Name = "Temporary files",
            What = "Your %TEMP% folder - installers, unpacked archives and half-written files nothing came back for",
            Risk = Risk.Safe, DefaultOn = true,
            Paths = [new CleanPath { Root = Path.GetTempPath() }],
        };
        yield return new CleanItem
        {
            Id = "win.temp.system", Group = "Windows", Name = "System temporary files",
            What = @"C:\Windows\Temp - the same thing for services and setup programs",
            Risk = Risk.Safe, DefaultOn = true, NeedsAdmin = true,
            Paths = [new CleanPath { Root = Path.Combine(WinDir, "Temp") }],
        };
        // There are two roots, per user and machine-wide. The item survives the Present filter if
        // either one exists.
        yield return new CleanItem
        {
            Id = "win.wer", Group = "Windows", Name = "Error reports",
            What = "Crash reports queued for Microsoft. Nothing reads them once they have been sent",
            Risk = Risk.Safe, DefaultOn = true,
            Paths =
            [
                new CleanPath { Root = Path.Combine(Local, @"Microsoft\Windows\WER") },
                new CleanPath { Root = Path.Combine(ProgramData, @"Microsoft\Windows\WER") },
            ],
        };
        // Only the Minidump root is narrowed to *.dmp. The other two roots take every file in
        // their trees, and NeedsAdmin applies to the whole item even though CrashDumps sits under
        // the user's own folder.
        yield return new CleanItem
        {
            Id = "win.crashdumps", Group = "Windows", Name = "Crash dumps",
            What = "Memory dumps left by blue screens and crashed programs - often gigabytes, useless unless you are debugging one",
            Risk = Risk.Safe, DefaultOn = true, NeedsAdmin = true,
            Paths =
            [
                new CleanPath { Root = Path.Combine(Local, "CrashDumps") },
                new CleanPath { Root = Path.Combine(WinDir, "Minidump"), Pattern = "*.dmp" },
                new CleanPath { Root = Path.Combine(WinDir, "LiveKernelReports") },
            ],
        };
        yield return new CleanItem
        {
            Id = "win.update", Group = "Windows", Name = "Windows Update cache",
            What = "Installers of updates already applied. Windows downloads them again if it ever needs them",
            Risk = Risk.Safe, DefaultOn = true, NeedsAdmin = true,
            Paths = [new CleanPath { Root = Path.Combine(WinDir, @"SoftwareDistribution\Download") }],
        };
        yield return new CleanItem
        {
            Id = "win.deliveryopt", Group = "Windows", Name = "Delivery Optimization files",
            What = "Update pieces kept to hand out to other machines on the network",
            Risk = Risk.Safe, DefaultOn = true, NeedsAdmin = true,
            Paths = [new CleanPath { Root = Path.Combine(WinDir, @"ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization\Cache") }],
        };
        yield return new CleanItem
        {
            Id = "win.logs", Group = "Windows", Name = "Servicing logs",
            What = "CBS and DISM logs written while updates and features were installed",
            Risk = Risk.Safe, DefaultOn = true, NeedsAdmin = true,
            Paths =
            [
                new CleanPath { Root = Path.Combine(WinDir, @"Logs\CBS") },
                new CleanPath { Root = Path.Combine(WinDir, @"Logs\DISM") },
                new CleanPath { Root = Path.Combine(WinDir, @"Logs\MoSetup") },
            ],
        };
        // Each vendor folder is optional. The item stays listed as long as any single one exists,
        // such as D3DSCache alone on a machine without NVIDIA or AMD folders.
        yield return new CleanItem
        {
            Id = "win.shadercache", Group = "Windows", Name = "Shader cache",
            What = "Compiled GPU shaders. Games and the desktop rebuild them, the first run after is a little slower",
            Risk = Risk.Safe, DefaultOn = true,
            Paths =
            [
                new CleanPath { Root = Path.Combine(Local, "D3DSCache") },
                new CleanPath { Root = Path.Combine(Local, "NVIDIA", "DXCache") },
                new CleanPath { Root = Path.Combine(Local, "NVIDIA", "GLCache") },
                new CleanPath { Root = Path.Combine(Local, "AMD", "DxCache") },
            ],
        };
        // The folder exists only if this Store package is installed. Without it, Present is false
        // and the item is dropped.
        yield return new CleanItem
        {
            Id = "win.store", Group = "Windows", Name = "Microsoft Store cache",
            What = "Artwork and metadata the Store redownloads on its own",
            Risk = Risk.Safe, DefaultOn = true,
            Paths = [new CleanPath { Root = Path.Combine(Local, @"Packages\Microsoft.WindowsStore_8wekyb3d8bbwe\LocalCache") }],
        };
        // Recurse is false, so only files directly in the Explorer folder whose names match
        // *cache_*.db are touched, not anything below it.
        yield return new CleanItem
        {
            Id = "win.thumbs", Group = "Windows", Name = "Thumbnail and icon cache",
            What = "Explorer rebuilds it, but folders full of pictures redraw slowly until it has",
            Risk = Risk.Careful,
            Paths = [new CleanPath { Root = Path.Combine(Local, @"Microsoft\Windows\Explorer"), Pattern = "*cache_*.db", Recurse = false }],
        };
        // This takes only top-level *.pf files. Other files in Prefetch fall outside the pattern.
        yield return new CleanItem
        {
            Id = "win.prefetch", Group = "Windows", Name = "Prefetch data",
            What = "What Windows learned about your start-up. Deleting it makes the next few launches slower, not faster",
            Risk = Risk.Careful, NeedsAdmin = true,
            Paths = [new CleanPath { Root = Path.Combine(WinDir, "Prefetch"), Pattern = "*.pf", Recurse = false }],
        };
        yield return new CleanItem
        {
            Id = "win.fontcache", Group = "Windows", Name = "Font cache",
            What = "Rebuilt on the next boot. Worth clearing only when fonts render wrongly",
            Risk = Risk.Careful, NeedsAdmin = true,
            Paths = [new CleanPath { Root = Path.Combine(WinDir, @"ServiceProfiles\LocalService\AppData\Local\FontCache") }],
        };
        // Default recursion takes subfolders of Recent as well as the files at its top level.
        yield return new CleanItem
        {
            Id = "win.recent", Group = "Windows", Name = "Recent documents",
            What = "The recent list and the jump lists on the task bar. They start empty again",
            Risk = Risk.Sensitive,
            Paths = [new CleanPath { Root = Path.Combine(Roaming, @"Microsoft\Windows\Recent") }],
        };
        // No Paths are given, so the list stays empty. Present is still true because Special is
        // not Files, which means this item always survives Build's filter.
        yield return new CleanItem
        {
            Id = "win.recyclebin", Group = "Windows", Name = "Recycle Bin",
            What = "Everything in it, for good. This is the one place a deleted file can still be got back from",
            Risk = Risk.Sensitive, Special = SpecialAction.RecycleBin,
        };
    }

    // --------------------------------------------------------------- Browsers

    private static IEnumerable<CleanItem> Browsers()
    {
        // The order of the Chromium table sets the order in which browser groups appear.
        foreach (var (name, rel, process) in Chromium)
        {
            var data = Path.Combine(Local, rel);
            // A browser whose User Data folder is missing produces no items at all.
            if (!Directory.Exists(data)) continue;

            var profiles = ChromiumProfiles(data);
            // A User Data folder with no Preferences-bearing subfolder is skipped as well, even
            // though the folder itself exists.
            if (profiles.Count == 0) continue;
            // The process name doubles as the id prefix, giving ids such as "msedge.cache" or
            // "chrome.history".
            var id = process;

            // SelectMany yields five paths per profile, so two profiles give ten CleanPaths.
            // ToList builds the list now, while this item is being created.
            yield return new CleanItem
            {
                Id = $"{id}.cache", Group = name, Name = "Cache",
                What = "Pages, pictures and scripts kept to load a site faster next time. Always safe to drop",
                Risk = Risk.Safe, DefaultOn = true, CloseFirst = process,
                Paths = profiles.SelectMany(p => new[]
                {
                    new CleanPath { Root = Path.Combine(p, "Cache") },
                    new CleanPath { Root = Path.Combine(p, "Code Cache") },
                    new CleanPath { Root = Path.Combine(p, "GPUCache") },
                    new CleanPath { Root = Path.Combine(p, @"Service Worker\CacheStorage") },
                    new CleanPath { Root = Path.Combine(p, @"Service Worker\ScriptCache") },
                }).ToList(),
            };
            // Cookies are looked for both at the profile root and in its Network subfolder. In
            // Network, "Cookies*" covers any top-level file whose name starts with Cookies.
            yield return new CleanItem
            {
                Id = $"{id}.cookies", Group = name, Name = "Cookies",
                What = "Signs you out of every site you are signed in to. Saved passwords stay, but you will type them",
                Risk = Risk.Sensitive, CloseFirst = process,
                Paths = profiles.SelectMany(p => new[]
                {
                    new CleanPath { Root = p, Pattern = "Cookies", Recurse = false },
                    new CleanPath { Root = p, Pattern = "Cookies-journal", Recurse = false },
                    new CleanPath { Root = Path.Combine(p, "Network"), Pattern = "Cookies*", Recurse = false },
                }).ToList(),
            };
            // "History*" matches every top-level file in the profile whose name begins with
            // History, not only the file named exactly History.
            yield return new CleanItem
            {
                Id = $"{id}.history", Group = name, Name = "Browsing history",
                What = "Visited pages, the address bar suggestions and the download list",
                Risk = Risk.Sensitive, CloseFirst = process,
                Paths = profiles.SelectMany(p => new[]
                {
                    new CleanPath { Root = p, Pattern = "History*", Recurse = false },
                    new CleanPath { Root = p, Pattern = "Visited Links", Recurse = false },
                    new CleanPath { Root = p, Pattern = "Top Sites*", Recurse = false },
                }).ToList(),
            };
            // Both session folders are taken whole, with recursion on.
            yield return new CleanItem
            {
                Id = $"{id}.session", Group = name, Name = "Open tabs and session",
                What = "The tabs waiting to be restored. Closing the browser afterwards loses them",
                Risk = Risk.Sensitive, CloseFirst = process,
                Paths = profiles.SelectMany(p => new[]
                {
                    new CleanPath { Root = Path.Combine(p, "Sessions") },
                    new CleanPath { Root = Path.Combine(p, "Session Storage") },
                }).ToList(),
            };
        }

        // Firefox is handled after the Chromium loop, so its group comes last among the browsers.
        foreach (var c in Firefox()) yield return c;
    }

    /// <summary>
    /// This returns full paths of the subfolders that hold a Preferences file, for example the
    /// Default folder and any numbered Profile folders.
    /// </summary>
    private static List<string> ChromiumProfiles(string userData)
    {
        var list = new List<string>();
        // Any exception ends the walk, but the list keeps whatever profiles were found before it.
        // A failure partway through yields a partial list rather than none.
        try
        {
            foreach (var d in Directory.EnumerateDirectories(userData))
            {
                // A real profile carries a Preferences file; "System Profile" and
                // "ShaderCache" sit alongside but are not browsing data.
                if (File.Exists(Path.Combine(d, "Preferences"))) list.Add(d);
            }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Firefox splits each profile in two: settings and databases under Roaming, caches under
    /// Local. Each side is listed on its own.
    /// </summary>
    private static IEnumerable<CleanItem> Firefox()
    {
        var roaming = Path.Combine(Roaming, @"Mozilla\Firefox\Profiles");
        var local   = Path.Combine(Local,   @"Mozilla\Firefox\Profiles");
        // This returns early when neither profile root exists, so no Firefox group appears.
        if (!Directory.Exists(roaming) && !Directory.Exists(local)) yield break;

        // Unlike ChromiumProfiles, every subfolder counts as a profile, with no marker file
        // checked.
        var settings = SubFolders(roaming);
        var caches   = SubFolders(local);
        // If only one side has folders, items are still yielded. For example, with settings
        // present and caches empty, firefox.cache gets zero paths, Present is false, and Build
        // drops it.
        if (settings.Count == 0 && caches.Count == 0) yield break;

        // Each Local profile folder contributes three recursive roots.
        yield return new CleanItem
        {
            Id = "firefox.cache", Group = "Mozilla Firefox", Name = "Cache",
            What = "Pages, pictures and scripts kept to load a site faster next time. Always safe to drop",
            Risk = Risk.Safe, DefaultOn = true, CloseFirst = "firefox",
            Paths = caches.SelectMany(p => new[]
            {
                new CleanPath { Root = Path.Combine(p, "cache2") },
                new CleanPath { Root = Path.Combine(p, "startupCache") },
                new CleanPath { Root = Path.Combine(p, "thumbnails") },
            }).ToList(),
        };
        // This is a non-recursive match on names starting with cookies.sqlite, in each Roaming
        // profile folder.
        yield return new CleanItem
        {
            Id = "firefox.cookies", Group = "Mozilla Firefox", Name = "Cookies",
            What = "Signs you out of every site you are signed in to",
            Risk = Risk.Sensitive, CloseFirst = "firefox",
            Paths = settings.Select(p => new CleanPath { Root = p, Pattern = "cookies.sqlite*", Recurse = false }).ToList(),
        };
        // The pattern has no wildcard, so it matches exactly one file name per profile and leaves
        // places.sqlite itself in place.
        yield return new CleanItem
        {
            Id = "firefox.history", Group = "Mozilla Firefox", Name = "Browsing history",
            What = "Visited pages and the address bar suggestions. Bookmarks live in the same file and are kept",
            Risk = Risk.Sensitive, CloseFirst = "firefox",
            Paths = settings.Select(p => new CleanPath { Root = p, Pattern = "places.sqlite-wal", Recurse = false }).ToList(),
        };
    }

    /// <summary>
    /// A missing root or any error while enumerating gives an empty list instead of an exception,
    /// so callers only have to check Count.
    /// </summary>
    private static List<string> SubFolders(string root)
    {
        try { return Directory.Exists(root) ? Directory.EnumerateDirectories(root).ToList() : new(); }
        catch { return new(); }
    }

    // ----------------------------------------------------------- applications

    private static IEnumerable<CleanItem> Applications()
    {
        // Each trailing argument becomes one recursive CleanPath. Teams lists both the Roaming
        // folders and a packaged LocalCache path, and either can make the item present.
        yield return Cache("app.teams", "Applications", "Microsoft Teams cache",
            "Avatars and message attachments Teams fetches again when it needs them", "Teams",
            Path.Combine(Roaming, @"Microsoft\Teams\Cache"),
            Path.Combine(Roaming, @"Microsoft\Teams\Code Cache"),
            Path.Combine(Roaming, @"Microsoft\Teams\GPUCache"),
            Path.Combine(Local, @"Packages\MSTeams_8wekyb3d8bbwe\LocalCache\Microsoft\MSTeams\Cache"));

        // Passing null for closeFirst leaves CloseFirst unset, so no process is named for this
        // group.
        yield return Cache("app.office", "Applications", "Office document cache",
            "Copies of documents already saved. Office keeps unsynced edits elsewhere", null,
            Path.Combine(Local, @"Microsoft\Office\16.0\OfficeFileCache"));

        yield return Cache("app.discord", "Applications", "Discord cache",
            "Redownloaded on demand", "Discord",
            Path.Combine(Roaming, @"discord\Cache"),
            Path.Combine(Roaming, @"discord\Code Cache"),
            Path.Combine(Roaming, @"discord\GPUCache"));

        yield return Cache("app.spotify", "Applications", "Spotify cache",
            "Tracks kept for offline play. They stream again over the network", "Spotify",
            Path.Combine(Local, @"Spotify\Storage"),
            Path.Combine(Local, @"Spotify\Data"));

        yield return Cache("app.vscode", "Applications", "Visual Studio Code cache",
            "Workspace and extension caches VS Code rebuilds on the next start", "Code",
            Path.Combine(Roaming, @"Code\Cache"),
            Path.Combine(Roaming, @"Code\CachedData"),
            Path.Combine(Roaming, @"Code\Code Cache"),
            Path.Combine(Roaming, @"Code\GPUCache"));

        // Both roots sit under the Local folder. The second lies inside Local\Temp, a separate
        // path from the one Path.GetTempPath returns only if the two differ on this machine.
        yield return Cache("app.nuget", "Applications", "NuGet download cache",
            "Packages already restored. The next restore fetches them again over the network", null,
            Path.Combine(Local, @"NuGet\v3-cache"),
            Path.Combine(Local, @"Temp\NuGetScratch"));

        yield return Cache("app.dotnet", "Applications", ".NET build leftovers",
            "Temporary output of the SDK and MSBuild, not your bin and obj folders", null,
            Path.Combine(Local, @"Temp\.net"),
            Path.Combine(Local, @"Microsoft\VisualStudio\Packages\_Instances"));

        yield return Cache("app.java", "Applications", "Java cache",
            "Applets and jars Java keeps between runs", null,
            Path.Combine(Local, @"Sun\Java\Deployment\cache"),
            Path.Combine(Roaming, @"Sun\Java\Deployment\cache"));

        yield return Cache("app.adobe", "Applications", "Adobe media cache",
            "Peak files and conformed audio the tools rebuild when a project is opened", null,
            Path.Combine(Local, @"Adobe\Common\Media Cache Files"),
            Path.Combine(Local, @"Adobe\Common\Media Cache"));

        // "steam" is passed as the process to close before this folder is cleared.
        yield return Cache("app.steam", "Applications", "Steam shader cache",
            "Precompiled shaders Steam downloads again for the games you play", "steam",
            Path.Combine(Local, @"Steam\htmlcache"));
    }

    /// <summary>
    /// Every item made here is Safe and on by default, with one default CleanPath per root. Called
    /// with no roots, it yields an item with empty Paths that Build filters out.
    /// </summary>
    private static CleanItem Cache(string id, string group, string name, string what,
        string? closeFirst, params string[] roots) => new()
    {
        Id = id, Group = group, Name = name, What = what,
        Risk = Risk.Safe, DefaultOn = true, CloseFirst = closeFirst,
        Paths = roots.Select(r => new CleanPath { Root = r }).ToList(),
    };
}
