using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

namespace BelteNix;

/// <summary>
/// Measures (Scan) and removes (Clean) the files of the ticked items. Both walk the same files with
/// the same filters, so a clean removes what the scan counted.
/// </summary>
internal sealed class Sweeper
{
    /// <summary>An item starting (Files 0), or its running count of files counted or removed.</summary>
    public sealed class SweepProgress
    {
        public required CleanItem Item { get; init; }
        /// <summary>The item's place in the run, from 0.</summary>
        public int Index { get; init; }
        public int Total { get; init; }
        public int Files { get; init; }
        public long Bytes { get; init; }
    }

    private readonly int _olderDays;
    private readonly bool _recycle;

    /// <summary>Raised once for each item, when its result is complete.</summary>
    public event Action<ScanResult>? Scanned;
    public event Action<SweepProgress>? Progressed;

    public Sweeper(int olderDays, bool recycle)
    {
        _olderDays = olderDays;
        _recycle = recycle;
    }

    /// <summary>A stop throws OperationCanceledException.</summary>
    public List<ScanResult> Scan(List<CleanItem> items, CancellationToken token)
    {
        var results = new List<ScanResult>();
        for (int index = 0; index < items.Count; index++)
        {
            token.ThrowIfCancellationRequested();
            var item = items[index];
            var result = new ScanResult { Item = item };
            Report(item, index, items.Count, 0, 0);
            if (item.Special == SpecialAction.RecycleBin)
            {
                if (QueryRecycleBin(out long bytes, out long files)) { result.Bytes = bytes; result.Files = (int)files; }
                else result.Note = "the size of the Recycle Bin could not be read";
            }
            else
            {
                foreach (var file in Matching(item, token, () => result.Skipped++))
                {
                    result.Files++;
                    result.Bytes += file.Length;
                    Report(item, index, items.Count, result.Files, result.Bytes);
                }
                if (result.Skipped > 0) result.Note = $"{result.Skipped:N0} file(s) could not be read and were skipped";
            }
            // "empty" is the one note MainForm does not log; the report shows it as "empty already".
            if (result.Note == null && !result.HasAnything) result.Note = "empty";
            results.Add(result);
            Scanned?.Invoke(result);
        }
        return results;
    }

    /// <summary>
    /// Removes what Scan counts. A stop ends the clean between files, and what was removed until
    /// then is returned.
    /// </summary>
    public List<CleanOutcome> Clean(List<CleanItem> items, CancellationToken token)
    {
        var outcomes = new List<CleanOutcome>();
        try
        {
            for (int index = 0; index < items.Count; index++)
            {
                token.ThrowIfCancellationRequested();
                var item = items[index];
                var outcome = new CleanOutcome { Item = item };
                outcomes.Add(outcome);
                Report(item, index, items.Count, 0, 0);
                if (item.Special == SpecialAction.RecycleBin) { EmptyRecycleBin(outcome); continue; }

                // What cannot be read cannot be removed either: it stays, like a file in use.
                foreach (var file in Matching(item, token, () => outcome.Locked++))
                {
                    long length = file.Length;
                    try
                    {
                        if (_recycle) SendToRecycleBin(file.FullName);
                        else file.Delete();
                        outcome.Files++;
                        outcome.Bytes += length;
                    }
                    catch (Exception ex) when (InUse(ex)) { outcome.Locked++; }
                    catch (Exception ex) { outcome.Failed++; outcome.Errors.Add(ex.Message); }
                    Report(item, index, items.Count, outcome.Files, outcome.Bytes);
                }
            }
        }
        catch (OperationCanceledException) { }
        return outcomes;
    }

    /// <summary>The programs named by the items' CloseFirst that are running now, each once.</summary>
    public static List<string> RunningBlockers(List<CleanItem> items)
    {
        return items.Select(i => i.CloseFirst).OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(name =>
            {
                var running = Process.GetProcessesByName(name);
                foreach (var process in running) process.Dispose();
                return running.Length > 0;
            })
            .ToList();
    }

    private void Report(CleanItem item, int index, int total, int files, long bytes)
    {
        Progressed?.Invoke(new SweepProgress { Item = item, Index = index, Total = total, Files = files, Bytes = bytes });
    }

    /// <summary>
    /// The item's files that qualify: under each existing root, matching its pattern, in subfolders
    /// only when it recurses, never a kept name, and with an age set only those last written before
    /// it. Linked folders are not walked into, so nothing outside the built-in folders is touched.
    /// What cannot be read goes to skipped and the walk goes on.
    /// </summary>
    private IEnumerable<FileInfo> Matching(CleanItem item, CancellationToken token, Action skipped)
    {
        DateTime cutoff = DateTime.UtcNow.AddDays(-_olderDays);
        foreach (var path in item.Paths.Where(p => p.Exists))
        {
            var folders = new Stack<string>();
            folders.Push(path.Root);
            while (folders.Count > 0)
            {
                string folder = folders.Pop();
                string[] files, subfolders;
                try
                {
                    files = Directory.GetFiles(folder, path.Pattern);
                    subfolders = path.Recurse
                        ? Directory.GetDirectories(folder).Where(d => (File.GetAttributes(d) & FileAttributes.ReparsePoint) == 0).ToArray()
                        : [];
                }
                catch (Exception ex) when (Unreadable(ex)) { skipped(); continue; }
                foreach (var subfolder in subfolders) folders.Push(subfolder);

                foreach (var name in files)
                {
                    token.ThrowIfCancellationRequested();
                    if (path.Keep.Contains(Path.GetFileName(name), StringComparer.OrdinalIgnoreCase)) continue;
                    var file = new FileInfo(name);
                    try
                    {
                        _ = file.Length;
                        if (_olderDays > 0 && file.LastWriteTimeUtc >= cutoff) continue;
                    }
                    catch (Exception ex) when (Unreadable(ex)) { skipped(); continue; }
                    yield return file;
                }
            }
        }
    }

    private static bool Unreadable(Exception ex) => ex is IOException or UnauthorizedAccessException or SecurityException;

    /// <summary>In use (a sharing or lock violation) or access denied: the file stays and counts as Locked.</summary>
    private static bool InUse(Exception ex) => ex switch
    {
        UnauthorizedAccessException => true,
        IOException => (ex.HResult & 0xFFFF) is 32 or 33,
        Win32Exception shell => shell.NativeErrorCode is 5 or 32 or 33,
        _ => false,
    };

    // ------------------------------------------------------------ Recycle Bin

    private const uint FO_DELETE = 3;
    private const ushort FOF_SILENT = 0x4, FOF_NOCONFIRMATION = 0x10, FOF_ALLOWUNDO = 0x40, FOF_NOERRORUI = 0x400;
    private const uint SHERB_NOCONFIRMATION = 0x1, SHERB_NOPROGRESSUI = 0x2, SHERB_NOSOUND = 0x4;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string? lpszProgressTitle;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT operation);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? rootPath, ref SHQUERYRBINFO info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr window, string? rootPath, uint flags);

    /// <summary>The size and item count of all the Recycle Bins; false when they cannot be read.</summary>
    private static bool QueryRecycleBin(out long bytes, out long files)
    {
        var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO)) };
        bool read = SHQueryRecycleBin(null, ref info) == 0;
        bytes = info.i64Size;
        files = info.i64NumItems;
        return read;
    }

    /// <summary>Empties the bin with no confirmation, progress window or sound.</summary>
    private static void EmptyRecycleBin(CleanOutcome outcome)
    {
        QueryRecycleBin(out long bytes, out long files);
        int result = SHEmptyRecycleBin(IntPtr.Zero, null, SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND);
        if (result == 0) { outcome.Bytes = bytes; outcome.Files = (int)files; }
        else { outcome.Failed = (int)files; outcome.Errors.Add($"The Recycle Bin could not be emptied (0x{result:X8})."); }
    }

    /// <summary>Moves one file into the Recycle Bin, with no UI; throws when the shell did not take it.</summary>
    private static void SendToRecycleBin(string file)
    {
        var operation = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            // The list of files ends with an empty name.
            pFrom = file + "\0",
            fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI,
        };
        int result = SHFileOperation(ref operation);
        if (result != 0 || operation.fAnyOperationsAborted)
            throw new Win32Exception(result, $"The Recycle Bin did not take {file} (code {result}).");
    }
}
