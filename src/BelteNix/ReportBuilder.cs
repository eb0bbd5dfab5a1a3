/*
 * Turns the scan results and the optional last clean into one HTML page, returned as a string for
 * MainForm.SaveReport to write. Build emits, in order: a header with machine, time and options; a
 * summary only when bytes were found; the scan table sorted by group, then item name; a clean
 * table when there is one; and a collapsible system section. Text from the machine, the catalogue
 * and result notes passes through Escape before it reaches the markup. The stylesheet comes from
 * ReportCss, so the page needs no other file.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace BelteNix
{
    /// <summary>
    /// Writes what the app found, and what the clean it did, as one self-contained HTML
    /// file. A report is produced for handing to someone, so it must not depend on the
    /// program still being installed, on a font server, or on anything but its own file.
    /// </summary>
    internal static class ReportBuilder
    {
        /// <summary>
        /// olderDays and recycle describe the options shown in the header; cleanedAt is printed
        /// only when cleaned has entries.
        /// </summary>
        public static string Build(List<ScanResult> results, List<CleanOutcome>? cleaned, DateTime cleanedAt, int olderDays, bool recycle)
        {
            // Sorted case-insensitively by group, then by name, into a new array, so the caller's
            // list keeps its own order.
            ScanResult[] rows = results.OrderBy(r => r.Item.Group, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.Item.Name, StringComparer.OrdinalIgnoreCase).ToArray();

            long found = rows.Sum(r => r.Bytes);
            int files = rows.Sum(r => r.Files);
            var sb = new StringBuilder();

            sb.AppendLine("<!doctype html>");
            sb.AppendLine("<html lang=\"en\"><head><meta charset=\"utf-8\">");
            sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
            sb.AppendLine("<title>BelteNix report - " + Escape(Environment.MachineName) + "</title>");
            sb.AppendLine("<style>");
            sb.AppendLine(ReportCss());
            sb.AppendLine("</style></head><body><main class=\"wrap\">");

            sb.AppendLine("<header class=\"hero\">");
            sb.AppendLine("<div class=\"kicker\">BelteNix by SOLTAVEX</div>");
            sb.AppendLine("<h1>Cleaning report</h1>");
            sb.AppendLine("<div class=\"chips\">");
            sb.AppendLine(Chip(Environment.MachineName, "strong"));
            // This is the time the report was written, not the time of the scan, formatted with
            // the current culture's month names.
            sb.AppendLine(Chip(DateTime.Now.ToString("d MMM yyyy HH:mm"), ""));
            // Example: olderDays 0 reads "over any age", and 7 reads "over 7 day(s) old".
            sb.AppendLine(Chip("over " + (olderDays <= 0 ? "any age" : olderDays + " day(s) old"), ""));
            sb.AppendLine(Chip(recycle ? "via Recycle Bin" : "permanently deleted", recycle ? "good" : "warn"));
            if (AppInfo.IsElevated) sb.AppendLine(Chip("ran as administrator", ""));
            sb.AppendLine("</div></header>");

            // The summary appears only when something was found; each table below has its own
            // condition.
            if (found > 0)
            {
                sb.AppendLine("<section class=\"summary\">");
                sb.AppendLine(Stat("Found", Format.Size(found)));
                sb.AppendLine(Stat("Files", files.ToString("N0")));
                sb.AppendLine(Stat("Items", rows.Length.ToString()));
                sb.AppendLine("</section>");
            }

            if (rows.Length > 0)
            {
                sb.AppendLine("<section><h2>What the scan found</h2>");
                sb.AppendLine("<table class=\"grid\"><thead><tr><th>Group</th><th>Item</th><th>Risk</th><th class=\"num\">Files</th><th class=\"num\">Size</th><th>What it is, and what you lose</th><th>Where</th></tr></thead><tbody>");
                foreach (var r in rows)
                {
                    CleanItem i = r.Item;
                    // A note of "empty" is reworded. A null note escapes to an empty string, so
                    // the description cell gets no parentheses.
                    string note = r.Note == "empty" ? "empty already" : Escape(r.Note);
                    // Results flagged special show "single file"; the others list every path root,
                    // escaped, one per line.
                    string where = r.IsSpecial ? "single file" : string.Join("<br>", i.Paths.Select(p => Escape(p.Root)));
                    sb.AppendLine("<tr>");
                    sb.AppendLine("<td class=\"ink-muted\">" + Escape(i.Group) + "</td>");
                    sb.AppendLine("<td><strong>" + Escape(i.Name) + "</strong>" + (i.NeedsAdmin ? " <span class=\"tag\">admin</span>" : "") + "</td>");
                    sb.AppendLine("<td><span class=\"" + RiskClass(i.Risk) + "\">" + RiskWord(i.Risk) + "</span></td>");
                    sb.AppendLine("<td class=\"num\">" + r.Files.ToString("N0") + "</td>");
                    sb.AppendLine("<td class=\"num\">" + Format.Size(r.Bytes) + "</td>");
                    sb.AppendLine("<td class=\"ink-muted\">" + Escape(i.What) + (note.Length > 0 ? " (" + note + ")" : "") + "</td>");
                    sb.AppendLine("<td class=\"path\">" + where + "</td>");
                    sb.AppendLine("</tr>");
                }
                sb.AppendLine("</tbody></table></section>");
            }

            if (cleaned != null && cleaned.Count > 0)
            {
                long freed = cleaned.Sum(o => o.Bytes);
                int freedFiles = cleaned.Sum(o => o.Files);
                sb.AppendLine("<section><h2>What the clean removed</h2>");
                sb.AppendLine("<p class=\"lede\">" + Escape(cleanedAt.ToString("d MMM yyyy HH:mm")) + " - " + Format.Size(freed) + " in " + freedFiles.ToString("N0") + " file(s) " + (recycle ? "moved to the Recycle Bin" : "permanently deleted") + ".</p>");
                sb.AppendLine("<table class=\"grid\"><thead><tr><th>Item</th><th class=\"num\">Files</th><th class=\"num\">Freed</th><th class=\"num\">Left in use</th></tr></thead><tbody>");
                // Items that freed nothing and reported no errors are counted into one summary row
                // instead of a row each.
                IEnumerable<CleanOutcome> idle = cleaned.Where(o => o.Bytes == 0 && o.Errors.Count == 0).ToArray();
                foreach (var o in cleaned.OrderByDescending(o => o.Bytes))
                {
                    if (o.Bytes == 0 && o.Errors.Count == 0) continue;
                    // Left in use is Locked plus Failed: 3 locked and 1 failed shows 4, and a
                    // total of 0 shows "-".
                    sb.AppendLine("<tr><td>" + Escape(o.Item.Group) + " - " + Escape(o.Item.Name) + "</td><td class=\"num\">" + o.Files.ToString("N0") + "</td><td class=\"num\">" + Format.Size(o.Bytes) + "</td><td class=\"num\">" + (o.Locked + o.Failed == 0 ? "-" : (o.Locked + o.Failed).ToString("N0")) + "</td></tr>");
                }
                int idleCount = idle.Count();
                if (idleCount > 0) sb.AppendLine("<tr><td class=\"ink-muted\">" + idleCount + " item(s) had nothing to remove.</td><td class=\"num\">-</td><td class=\"num\">-</td><td class=\"num\">-</td></tr>");
                sb.AppendLine("</tbody></table></section>");
            }

            // Collapsed inside details by default; holds the machine name, the OS description from
            // RuntimeInformation and the app version.
            sb.AppendLine("<details class=\"footer\"><summary>System</summary><div class=\"sys\">");
            sb.AppendLine("<div><span>Computer</span><strong>" + Escape(Environment.MachineName) + "</strong></div>");
            sb.AppendLine("<div><span>Windows</span><strong>" + Escape(RuntimeInformation.OSDescription) + "</strong></div>");
            sb.AppendLine("<div><span>BelteNix</span><strong>" + Escape(AppInfo.VersionText) + "</strong></div>");
            sb.AppendLine("</div></details>");

            sb.AppendLine("<div class=\"version\">" + Escape(MainForm.Copyright) + " | " + Escape(AppInfo.VersionText) + "</div>");
            sb.AppendLine("</main></body></html>");
            return sb.ToString();
        }

        static string ReportCss()
        {
            // Embedded so the report is one portable file with nothing to fetch: it
            // opens from an email, a USB stick, or a sandbox with the network held
            // closed, and looks the same.
            return GzipCssReader.Read();
        }

        /// <summary>
        /// RiskWord and RiskClass split risks the same way as the form: any value other than Safe
        /// or Careful is treated as Sensitive.
        /// </summary>
        static string RiskWord(Risk risk)
        {
            switch (risk)
            {
                case Risk.Safe:
                    return "Safe";
                case Risk.Careful:
                    return "Careful";
                default:
                    return "Sensitive";
            }
        }

        static string RiskClass(Risk risk)
        {
            switch (risk)
            {
                case Risk.Safe:
                    return "risk-safe";
                case Risk.Careful:
                    return "risk-careful";
                default:
                    return "risk-sensitive";
            }
        }

        /// <summary>
        /// An empty class string leaves the attribute off entirely. The text is escaped; the class
        /// name is written as given.
        /// </summary>
        static string Chip(string text, string cls)
        {
            string attr = cls.Length == 0 ? "" : " class=\"" + cls + "\"";
            return "<span" + attr + ">" + Escape(text) + "</span>";
        }

        static string Stat(string label, string value)
        {
            return "<div class=\"stat\"><div class=\"stat-label\">" + Escape(label) + "</div><div class=\"stat-value\">" + Escape(value) + "</div></div>";
        }

        /// <summary>
        /// SecurityElement.Escape replaces the five XML special characters with entities and
        /// returns null for null input, which becomes an empty string here.
        /// </summary>
        static string Escape(string? value)
        {
            string? escaped = SecurityElement.Escape(value);
            return escaped ?? "";
        }
    }
}
