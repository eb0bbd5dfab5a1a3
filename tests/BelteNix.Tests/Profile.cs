/*
 * Supplies the test fixtures: Profile builds a throwaway folder tree and points the XDG data and
 * config variables at it, so the form reads its items, settings and trash from there. Ui drives
 * the form through reflection on its private fields and methods, pumping the message loop while
 * the form's work completes. Parallel tests are switched off because these environment variables,
 * the settings file and the open forms are shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelteNix.Tests;

/// <summary>
/// A made-up profile for one test: LocalApplicationData (XDG_DATA_HOME, which also holds
/// settings.txt and the trash folder) and ApplicationData (XDG_CONFIG_HOME) point into a new folder.
/// </summary>
internal sealed class Profile : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps each test's tree apart from other tests and from earlier runs.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "beltenix-" + Guid.NewGuid().ToString("N"));
    public string Local => Path.Combine(Root, "local");
    public string Roaming => Path.Combine(Root, "roaming");
    public string Trash => Path.Combine(Local, "Trash", "files");
    public string Chrome => Path.Combine(Local, "Google", "Chrome", "User Data", "Default");
    public string Discord => Path.Combine(Roaming, "discord", "Cache");

    public Profile()
    {
        Directory.CreateDirectory(Local);
        Directory.CreateDirectory(Roaming);
        // Set before any form opens, so the form finds its folders inside this tree; the next
        // Profile replaces both values.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Local);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Roaming);
    }

    /// <summary>A Chrome profile with a cache file and a history file, and a Discord cache.</summary>
    public Profile WithBrowserAndDiscord()
    {
        // No item ticked in these tests matches Preferences, so it must survive every Clean.
        Write(Path.Combine(Chrome, "Preferences"), 10);
        Write(Path.Combine(Chrome, "Cache", "data_1"), 3000);
        Write(Path.Combine(Chrome, "History"), 500);
        Write(Path.Combine(Discord, "f_1"), 2000);
        Write(Path.Combine(Discord, "f_2"), 1000);
        return this;
    }

    public static void Write(string path, int size, int daysOld = 0)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[size]);
        // The write time is set after writing, because writing sets it to now; a daysOld of 0
        // leaves it at now.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysOld));
    }

    public void Dispose()
    {
        // A failed cleanup, such as a file still held open, is ignored so that it does not fail
        // the test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>Drives a MainForm the way a user does, through its own controls.</summary>
internal static class Ui
{
    public static MainForm Open()
    {
        var form = new MainForm();
        form.Show();
        // Runs the form's pending messages so it is shown and loaded before the test touches it.
        Application.DoEvents();
        return form;
    }

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    public static object? Call(object owner, string name, params object[] args) =>
        owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(owner, args);

    public static void Click(MainForm form, string button) => Field<Button>(form, button).PerformClick();

    public static List<ListViewItem> Rows(MainForm form) => Field<ListView>(form, "_list").Items.Cast<ListViewItem>().ToList();

    public static ListViewItem Row(MainForm form, string id) => Rows(form).Single(r => ((CleanItem)r.Tag!).Id == id);

    public static List<string> Log(MainForm form) => Field<ListBox>(form, "_log").Items.Cast<string>().ToList();

    public static string Tile(MainForm form, int index) => Field<Label[]>(form, "_tileValues")[index].Text;

    /// <summary>Unticks every row, then ticks the given ids.</summary>
    public static void TickOnly(MainForm form, params string[] ids)
    {
        Click(form, "_btnNone");
        // Row throws unless exactly one row carries the id.
        foreach (var id in ids) Row(form, id).Checked = true;
    }

    /// <summary>Pumps the window's messages until done holds, for 30 seconds at most.</summary>
    public static void Until(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds > 30) throw new TimeoutException();
            // Pumping lets the form's posted updates run while the test thread waits.
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// The message is matched after two spaces, so text in the log line's prefix cannot match.
    /// </summary>
    public static void UntilLogged(MainForm form, string start) => Until(() => Log(form).Any(l => l.Contains("  " + start)));

    public static void Analyze(MainForm form, string logged = "Scan finished")
    {
        Click(form, "_btnAnalyze");
        UntilLogged(form, logged);
    }

    /// <summary>Clicks Clean, answers its confirmation with OK and waits for logged; returns the question.</summary>
    public static string Clean(MainForm form, string logged)
    {
        string asked = "";
        Answer((box, text) => { asked = text; Press(box, "OK"); });
        Click(form, "_btnClean");
        UntilLogged(form, logged);
        return asked;
    }

    /// <summary>Hands the next modal dialog to answer once it is open (for a message box, with its message).</summary>
    public static void Answer(Action<Form, string> answer)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // The timer ticks inside the modal loop of ShowDialog or MessageBox and so sees the
            // open dialog; it disposes itself at the first one, so each Answer handles a single
            // dialog.
            var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
            if (dialog == null) return;
            timer.Dispose();
            // A message box's text is read from a private msgbox_text field when the dialog's type
            // has one; otherwise the dialog's title is passed.
            var message = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            answer(dialog, message?.GetValue(dialog) as string ?? dialog.Text);
        };
        timer.Start();
    }

    public static void Press(Form dialog, string button) =>
        Controls(dialog).OfType<Button>().First(b => b.Text == button).PerformClick();

    public static bool Key(Form form, Keys key) =>
        (bool)Call(form, key == Keys.F1 ? "ProcessCmdKey" : "ProcessDialogKey", key == Keys.F1 ? new object[] { new Message(), key } : new object[] { key })!;

    /// <summary>
    /// Depth-first, each control followed by all its descendants, so Press also finds buttons
    /// nested inside panels.
    /// </summary>
    static IEnumerable<Control> Controls(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));
}
