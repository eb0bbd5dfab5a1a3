/*
 * Drives the main window end to end through its private controls, with a fresh Profile per test so
 * the files, settings and trash each test sees are its own. Each test opens the form with Ui.Open,
 * sets ticks with Ui.TickOnly, clicks buttons and then waits on the log with Ui.Analyze, Ui.Clean
 * or Ui.UntilLogged, because scans and cleans finish on their own time. Dialogs are answered by
 * arming Ui.Answer before the click that opens them, because a modal dialog blocks that call until
 * it closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BelteNix.Tests;

public class MainFormTests
{
    [Fact]
    public void Start_lists_what_the_profile_has_in_groups_with_safe_defaults_ticked()
    {
        using var profile = new Profile().WithBrowserAndDiscord();
        using var form = Ui.Open();

        // Each row becomes "group: text [x]", so one comparison checks the grouping, the order and
        // the default ticks together.
        var rows = Ui.Rows(form).Select(r => $"{r.Group.Header}: {r.Text} {(r.Checked ? "[x]" : "[ ]")}");
        Assert.Equal(new[]
        {
            "Windows: Temporary files [x]", "Windows: Recycle Bin [ ]",
            "Google Chrome: Cache [x]", "Google Chrome: Cookies [ ]", "Google Chrome: Browsing history [ ]",
            "Applications: Discord cache [x]",
        }, rows);
        Assert.Contains(Ui.Log(form), l => l.EndsWith("6 item(s) found on this machine, in 3 group(s)."));
        // Tile 0 shows ticked over listed: the three default ticks out of six rows.
        Assert.Equal("3 / 6", Ui.Tile(form, 0));
    }

    [Fact]
    public void Analyze_measures_each_ticked_item_into_its_row_the_tiles_and_the_log()
    {
        using var profile = new Profile().WithBrowserAndDiscord();
        using var form = Ui.Open();
        // With nothing ticked, Analyze only logs a notice and starts no scan.
        Ui.TickOnly(form);
        Ui.Click(form, "_btnAnalyze");
        Assert.EndsWith("Nothing is ticked.", Ui.Log(form).Last());

        Ui.TickOnly(form, "chrome.cache", "app.discord");
        // Traced: the cache item holds data_1 at 3000 bytes and the Discord item holds f_1 and f_2
        // at 2000 and 1000 bytes, so the scan finds 3 files and 6000 bytes, shown as 6 kB.
        Ui.Analyze(form, "Scan finished: 6 kB in 3 file(s) across 2 item(s).");
        // Sub-items 2 and 3 are the row's file count and size; an unticked row keeps "-" as its
        // count.
        Assert.Equal(new[] { "1", "3 kB" }, Ui.Row(form, "chrome.cache").SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(2).Take(2).Select(s => s.Text));
        Assert.Equal("2", Ui.Row(form, "app.discord").SubItems[2].Text);
        Assert.Equal("-", Ui.Row(form, "chrome.history").SubItems[2].Text);
        // Tiles 1 and 2 hold the scan's total files and total size.
        Assert.Equal(new[] { "3", "6 kB" }, new[] { Ui.Tile(form, 1), Ui.Tile(form, 2) });
    }

    [Fact]
    public void Clean_names_the_items_once_then_deletes_what_the_scan_found()
    {
        using var profile = new Profile().WithBrowserAndDiscord();
        using var form = Ui.Open();
        Ui.TickOnly(form, "chrome.cache", "chrome.history", "app.discord");
        Ui.Analyze(form);
        // After this untick, Clean has no ticked item with a scan result, so it only asks for an
        // Analyze.
        Ui.TickOnly(form);
        Ui.Click(form, "_btnClean");
        Assert.EndsWith("Nothing found to clean - run Analyze first.", Ui.Log(form).Last());

        Ui.TickOnly(form, "chrome.cache", "chrome.history", "app.discord");
        // Traced: data_1 (3000), History (500), f_1 and f_2 (3000) make 4 files and 6500 bytes,
        // which the form shows as 6 kB.
        string asked = Ui.Clean(form, "Clean finished: 4 file(s) deleted, 6 kB freed.");

        Assert.Contains("Permanently delete 4 file(s), 6 kB?", asked);
        // The question lists the ticked items on one line per group and names Browsing history
        // again with what it holds.
        Assert.Contains("  Google Chrome: Cache, Browsing history", asked);
        Assert.Contains("  Applications: Discord cache", asked);
        Assert.Contains("  - Google Chrome Browsing history - Visited pages", asked);
        // Only Preferences is left in the browser profile, so Clean removed just the files that
        // Analyze counted there.
        Assert.Equal(new[] { "Preferences" }, Directory.GetFiles(profile.Chrome, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
        Assert.Empty(Directory.GetFiles(profile.Discord));
        // Tile 3 holds the size freed.
        Assert.Equal("6 kB", Ui.Tile(form, 3));
    }

    [Fact]
    public void Stop_abandons_a_scan_and_ends_a_clean()
    {
        using var profile = new Profile().WithBrowserAndDiscord();
        // Two thousand extra files make the scan of the Discord item long enough for Stop to reach
        // it before it ends.
        for (int i = 0; i < 2000; i++) Profile.Write(Path.Combine(profile.Discord, "many", "f" + i), 10);
        using var form = Ui.Open();
        Ui.TickOnly(form, "app.discord");
        Ui.Click(form, "_btnAnalyze");
        // Stop is clicked right after Analyze while the scan still runs, and the log then reports
        // the stop.
        Ui.Click(form, "_btnStop");
        Ui.UntilLogged(form, "Scan stopped.");

        Ui.Analyze(form);
        // Clean's confirmation is answered OK in advance; Stop then ends the clean between files,
        // so some files stay behind.
        Ui.Answer((box, _) => Ui.Press(box, "OK"));
        Ui.Click(form, "_btnClean");
        Ui.Click(form, "_btnStop");
        Ui.UntilLogged(form, "Stopped: ");
        Assert.NotEmpty(Directory.GetFiles(profile.Discord, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void Only_files_older_than_the_set_days_are_counted_and_deleted()
    {
        using var profile = new Profile().WithBrowserAndDiscord();
        // One 4000-byte file is dated 40 days back, while f_1 and f_2 from WithBrowserAndDiscord
        // are dated now.
        Profile.Write(Path.Combine(profile.Discord, "old"), 4000, daysOld: 40);
        using var form = Ui.Open();
        // With 30 days set, only files last written more than 30 days ago qualify: the old file
        // alone, 1 file and 4 kB, so Clean removes it and leaves f_1 and f_2.
        Ui.Field<NumericUpDown>(form, "_days").Value = 30;
        Ui.TickOnly(form, "app.discord");
        Ui.Analyze(form, "Scan finished: 4 kB in 1 file(s)");
        Ui.Clean(form, "Clean finished: 1 file(s) deleted");
        Assert.Equal(new[] { "f_1", "f_2" }, Directory.GetFiles(profile.Discord).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void Delete_into_the_Recycle_Bin_moves_the_files_into_the_trash()
    {
        using var profile = new Profile().WithBrowserAndDiscord();
        using var form = Ui.Open();
        // With the Recycle Bin option on, the question and the log speak of moving, and the files
        // land in Profile.Trash under the same names.
        Ui.Field<CheckBox>(form, "_chkRecycle").Checked = true;
        Ui.TickOnly(form, "app.discord");
        Ui.Analyze(form);
        string asked = Ui.Clean(form, "Clean finished: 2 file(s) moved to the Recycle Bin");
        // 2000 plus 1000 bytes gives the 3 kB in the question.
        Assert.StartsWith("Move 2 file(s), 3 kB, into the Recycle Bin?", asked);
        Assert.Empty(Directory.GetFiles(profile.Discord));
        Assert.Equal(new[] { "f_1", "f_2" }, Directory.GetFiles(profile.Trash).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void The_Recycle_Bin_item_is_measured_by_Analyze_and_emptied_by_Clean()
    {
        using var profile = new Profile();
        // The bin item is measured from Profile.Trash: a 5000-byte file at the top and a 1000-byte
        // file in a subfolder.
        Profile.Write(Path.Combine(profile.Trash, "old.doc"), 5000);
        Profile.Write(Path.Combine(profile.Trash, "folder", "inner.txt"), 1000);
        using var form = Ui.Open();
        Ui.TickOnly(form, "win.recyclebin");
        Ui.Analyze(form);
        // Both files count, the nested one too: 2 files and 6000 bytes, shown as 6 kB.
        Assert.Equal(new[] { "2", "6 kB" }, Ui.Row(form, "win.recyclebin").SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(2).Take(2).Select(s => s.Text));
        Ui.Clean(form, "Clean finished: 2 file(s) deleted, 6 kB freed.");
        // Emptying leaves no entry at all in the trash folder, subfolders included.
        Assert.Empty(Directory.GetFileSystemEntries(profile.Trash));
    }

    [Fact]
    public void Tick_safe_only_and_Untick_all_set_the_ticks_and_the_tiles_follow()
    {
        using var profile = new Profile().WithBrowserAndDiscord();
        using var form = Ui.Open();
        Ui.TickOnly(form, "app.discord", "chrome.history");
        // Tick safe only ticks exactly the rows whose item Risk is Safe, whatever was ticked
        // before, so tile 0 returns to 3 / 6.
        Ui.Click(form, "_btnSafe");
        Assert.All(Ui.Rows(form), r => Assert.Equal(((CleanItem)r.Tag!).Risk == Risk.Safe, r.Checked));
        Assert.Equal("3 / 6", Ui.Tile(form, 0));

        Ui.TickOnly(form, "app.discord");
        Ui.Analyze(form);
        Assert.Equal("3 kB", Ui.Tile(form, 2));
        // Untick all also resets the measured tiles 1 and 2 to "-", not just the ticks.
        Ui.Click(form, "_btnNone");
        Assert.DoesNotContain(Ui.Rows(form), r => r.Checked);
        Assert.Equal(new[] { "0 / 6", "-", "-" }, new[] { Ui.Tile(form, 0), Ui.Tile(form, 1), Ui.Tile(form, 2) });
    }

    [Fact]
    public void Ticks_days_and_the_Recycle_Bin_choice_are_kept_across_starts_until_settings_txt_goes()
    {
        using var profile = new Profile().WithBrowserAndDiscord();
        // The first start saves the single tick, 7 days and the Recycle Bin choice when it closes.
        using (var form = Ui.Open())
        {
            Ui.TickOnly(form, "chrome.history");
            Ui.Field<NumericUpDown>(form, "_days").Value = 7;
            Ui.Field<CheckBox>(form, "_chkRecycle").Checked = true;
            form.Close();
        }
        // The second start restores all three settings, then saves an empty tick list.
        using (var form = Ui.Open())
        {
            Assert.Equal(new[] { "chrome.history" }, Ui.Rows(form).Where(r => r.Checked).Select(r => ((CleanItem)r.Tag!).Id));
            Assert.Equal(7, Ui.Field<NumericUpDown>(form, "_days").Value);
            Assert.True(Ui.Field<CheckBox>(form, "_chkRecycle").Checked);
            Ui.TickOnly(form);
            form.Close();
        }
        // A saved empty tick list stays empty instead of falling back to the defaults.
        using (var form = Ui.Open())
            Assert.DoesNotContain(Ui.Rows(form), r => r.Checked);

        // Without settings.txt the defaults return: three rows ticked, 0 days and permanent
        // delete.
        File.Delete(Path.Combine(profile.Local, "SOLTAVEX.NET", "BelteNix", "settings.txt"));
        using (var form = Ui.Open())
        {
            Assert.Equal(3, Ui.Rows(form).Count(r => r.Checked));
            Assert.Equal(0, Ui.Field<NumericUpDown>(form, "_days").Value);
            Assert.False(Ui.Field<CheckBox>(form, "_chkRecycle").Checked);
        }
    }

    [Fact]
    public void Run_as_admin_saves_the_settings_starts_the_program_again_and_closes_this_window()
    {
        using var profile = new Profile().WithBrowserAndDiscord();
        // There is no using here because Elevate closes and disposes the form itself, which the
        // next assertion checks.
        var form = Ui.Open();
        Ui.TickOnly(form, "app.discord");
        var before = Process.GetProcesses().Select(p => p.Id).ToList();
        // Elevate is private, so it is called by reflection; it saves the settings before
        // restarting, which is why the tick is in settings.txt.
        Ui.Call(form, "Elevate");

        Assert.True(form.IsDisposed);
        Assert.Contains("Ticked=app.discord", File.ReadAllText(Path.Combine(profile.Local, "SOLTAVEX.NET", "BelteNix", "settings.txt")));
        var restarted = new List<Process>();
        // The restart is found as a new process id whose command line contains the program's path;
        // exactly one must appear, and it is killed so the test leaves nothing running.
        Ui.Until(() => (restarted = Process.GetProcesses().Where(p => !before.Contains(p.Id) && CommandLine(p.Id).Contains(AppInfo.ExecutablePath)).ToList()).Count > 0);
        Assert.Single(restarted);
        restarted[0].Kill();

        static string CommandLine(int id)
        {
            // A process can exit between listing and reading, so a failed read counts as an empty
            // command line.
            try { return File.ReadAllText($"/proc/{id}/cmdline"); }
            catch (IOException) { return ""; }
        }
    }

    [Fact]
    public void F1_opens_help_and_F1_Esc_or_Enter_close_it_and_its_link_offers_the_support_page()
    {
        using var profile = new Profile();
        using var form = Ui.Open();
        // Each pass opens help with F1 and closes it with a different key, F1 itself included.
        foreach (var close in new[] { Keys.F1, Keys.Escape, Keys.Enter })
        {
            Form? help = null;
            // Armed before F1 because the help dialog is modal and the F1 call returns only once
            // it has closed.
            Ui.Answer((dialog, _) => { help = dialog; Ui.Key(dialog, close); });
            Assert.True(Ui.Key(form, Keys.F1));
            Assert.IsType<HelpForm>(help);
            // The dialog must be hidden after the closing key.
            Assert.False(help!.Visible);
        }

        string told = "";
        Ui.Answer((help, _) =>
        {
            // The link's message box opens inside the help dialog's modal loop, so a second Answer
            // is armed from within the first; after OK the help is closed so the F1 call can
            // return.
            Ui.Answer((box, text) => { told = text; Ui.Press(box, "OK"); help.Close(); });
            // The link sits in the last non-button child of the help dialog's first control.
            var link = help.Controls[0].Controls.Cast<Control>().Last(c => c is not Button).Controls.OfType<LinkLabel>().Single();
            Ui.Call(link, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(link.Links[0]));
        });
        Ui.Key(form, Keys.F1);
        Assert.Contains(SupportButton.Page, told);
    }

    [Fact]
    public void The_coffee_cup_offers_the_support_page()
    {
        using var profile = new Profile();
        using var form = Ui.Open();
        string told = "";
        // The expected box is the failure message, whose text must name the support page.
        Ui.Answer((box, text) => { told = text; Ui.Press(box, "OK"); });
        Ui.Field<SupportButton>(form, "_support").PerformClick();
        Assert.Contains("The support page could not be opened: " + SupportButton.Page, told);
    }

    [Fact]
    public void Right_click_on_a_row_opens_its_folder_or_copies_its_paths()
    {
        using var profile = new Profile().WithBrowserAndDiscord();
        using var form = Ui.Open();
        var list = Ui.Field<ListView>(form, "_list");
        var row = Ui.Row(form, "app.discord");
        var where = row.Bounds.Location + new System.Drawing.Size(5, 5);
        // A right mouse-down at a point inside the row selects that row and shows the row menu.
        Ui.Call(list, "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, where.X, where.Y, 0));
        var menu = Ui.Field<ContextMenuStrip>(form, "_rowMenu");
        Assert.True(row.Selected && menu.Visible);

        menu.Items[0].PerformClick();
        // Menu item 0 opens the item's folder; here the open fails and is logged, the path with a
        // backslash before Cache, and Substring(10) drops the first 10 characters of the log line.
        Assert.StartsWith("Could not open " + profile.Discord.Replace("/discord/", "/discord\\"), Ui.Log(form).Last().Substring(10));
        menu.Items[1].PerformClick();
        // Menu item 1 copies the Discord item's paths, three of them, to the clipboard, starting
        // with the cache folder.
        Assert.EndsWith("3 path(s) copied.", Ui.Log(form).Last());
        Assert.StartsWith(profile.Discord.Replace("/discord/", "/discord\\"), Clipboard.GetText());
    }

    [Fact]
    public void The_signature_link_opens_the_website()
    {
        using var profile = new Profile();
        using var form = Ui.Open();
        // The signature is the only LinkLabel in the last child of the form's first control.
        var signature = form.Controls[0].Controls.Cast<Control>().Last().Controls.OfType<LinkLabel>().Single();
        Assert.Equal(MainForm.Copyright, signature.Text);
        Ui.Call(signature, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(signature.Links[0]));
        // Opening the website fails here and is logged with its address.
        Assert.Contains("Could not open " + AppInfo.Website + ": ", Ui.Log(form).Last());
    }
}
