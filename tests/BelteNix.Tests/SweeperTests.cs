/*
 * Tests the sweeper and the HTML report against real files written under a Profile folder, plus
 * /proc/self/comm, which no user can delete. Each test builds CleanItem lists through Item, runs
 * Scan and then Clean on one Sweeper, and checks counts, bytes and what is left on disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace BelteNix.Tests;

public class SweeperTests
{
    /// <summary>
    /// Fills the required CleanItem fields with fixed values so each test only varies the id and
    /// the paths.
    /// </summary>
    static CleanItem Item(string id, params CleanPath[] paths) =>
        new() { Id = id, Group = "Test", Name = id, What = "test files", Paths = paths };

    // As any user, root included, the kernel lets nobody delete this file.
    static readonly CleanPath Undeletable = new() { Root = "/proc/self", Pattern = "comm", Recurse = false };

    [Fact]
    public void Scan_and_Clean_keep_to_the_pattern_the_subfolders_and_the_kept_names()
    {
        using var profile = new Profile();
        string root = Path.Combine(profile.Root, "cache");
        foreach (var name in new[] { "a.log", "keep.log", "b.txt", "sub/c.log" }) Profile.Write(Path.Combine(root, name), 100);
        Profile.Write(Path.Combine(profile.Root, "elsewhere", "d.log"), 100);
        // The symlink points cache/linked at the elsewhere folder; the deep count of 3 and the
        // surviving d.log show that neither Scan nor Clean follows it.
        Process.Start("ln", $"-s {profile.Root}/elsewhere {root}/linked")!.WaitForExit();
        var flat = Item("flat", new CleanPath { Root = root, Pattern = "*.log", Recurse = false, Keep = ["keep.log"] });
        var deep = Item("deep", new CleanPath { Root = root, Pattern = "*.log" }, new CleanPath { Root = Path.Combine(root, "missing") });

        var sweeper = new Sweeper(0, false);
        // flat matches a.log and keep.log at the top level, and Keep drops keep.log, giving 1.
        // deep recurses into sub, giving a.log, keep.log and sub/c.log for 3. The missing root
        // adds nothing and throws nothing.
        Assert.Equal(new[] { 1, 3 }, sweeper.Scan([flat, deep], default).Select(r => r.Files));
        Assert.Equal(1, sweeper.Clean([flat], default).Single().Files);
        // Only a.log went; GetFiles is not recursive, so sub/c.log is not listed here.
        Assert.Equal(new[] { "b.txt", "keep.log" }, Directory.GetFiles(root).Select(Path.GetFileName).OrderBy(n => n));
        Assert.True(File.Exists(Path.Combine(profile.Root, "elsewhere", "d.log")));
    }

    [Fact]
    public void A_file_that_cannot_be_removed_is_counted_as_locked_and_left()
    {
        var outcome = new Sweeper(0, false).Clean([Item("proc", Undeletable)], default).Single();
        // The order is Files, Locked, Failed: the refused delete counts as locked, not failed.
        Assert.Equal(new[] { 0, 1, 0 }, new[] { outcome.Files, outcome.Locked, outcome.Failed });
        Assert.True(File.Exists("/proc/self/comm"));
    }

    [Fact]
    public void A_stopped_scan_throws_and_a_stopped_clean_returns_what_it_removed()
    {
        using var profile = new Profile();
        string root = Path.Combine(profile.Root, "cache");
        for (int i = 0; i < 5; i++) Profile.Write(Path.Combine(root, "f" + i), 100);
        var items = new List<CleanItem> { Item("cache", new CleanPath { Root = root }), Item("after", new CleanPath { Root = root }) };

        var stop = new CancellationTokenSource();
        var sweeper = new Sweeper(0, false);
        sweeper.Progressed += p => { if (p.Files == 2) stop.Cancel(); };
        Assert.Throws<OperationCanceledException>(() => sweeper.Scan(items, stop.Token));
        Assert.Equal(5, Directory.GetFiles(root).Length);

        stop = new CancellationTokenSource();
        var outcome = sweeper.Clean(items, stop.Token).Single();
        Assert.Equal(new[] { 2L, 200L }, new[] { outcome.Files, outcome.Bytes });
        Assert.Equal(3, Directory.GetFiles(root).Length);
    }

    [Fact]
    public void RunningBlockers_names_each_running_program_once()
    {
        using var sleeping = Process.Start("sleep", "30")!;
        try
        {
            // Two entries name the same running program, one names no program and one is null; the
            // result lists sleep once.
            var items = new[] { "sleep", "no-such-program", "sleep", null }
                .Select(name => new CleanItem { Id = "x", Group = "Test", Name = "x", What = "x", CloseFirst = name }).ToList();
            Assert.Equal(new[] { "sleep" }, Sweeper.RunningBlockers(items));
        }
        finally { sleeping.Kill(); }
    }

    [Fact]
    public void The_report_holds_the_scan_and_the_clean_with_the_files_left_behind()
    {
        using var profile = new Profile();
        string root = Path.Combine(profile.Root, "cache");
        Profile.Write(Path.Combine(root, "a.bin"), 2048);
        Directory.CreateDirectory(Path.Combine(profile.Root, "empty"));
        var items = new List<CleanItem>
        {
            Item("cache", new CleanPath { Root = root }, Undeletable),
            Item("empty", new CleanPath { Root = Path.Combine(profile.Root, "empty") }),
        };
        var sweeper = new Sweeper(0, false);
        var scan = sweeper.Scan(items, default);
        var cleaned = sweeper.Clean(items, default);

        string html = ReportBuilder.Build(scan, cleaned, DateTime.Now, 0, false);
        // a.bin's 2048 bytes show as 2 kB.
        Assert.Contains("<div class=\"stat-label\">Found</div><div class=\"stat-value\">2 kB</div>", html);
        Assert.Contains("<h2>What the scan found</h2>", html);
        // An item whose folder is already empty is listed in the scan table with this suffix.
        Assert.Contains("<td class=\"ink-muted\">test files (empty already)</td>", html);
        Assert.Contains("<h2>What the clean removed</h2>", html);
        Assert.Contains("<tr><td>Test - cache</td><td class=\"num\">1</td><td class=\"num\">2 kB</td><td class=\"num\">1</td></tr>", html);
        // The empty item is summed up here instead of having a row in the removed table.
        Assert.Contains("1 item(s) had nothing to remove.", html);
    }
}
