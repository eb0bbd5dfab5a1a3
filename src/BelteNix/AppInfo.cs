/*
 * Gathers the application's fixed identity strings with helpers for its version text, admin-rights
 * check, self-relaunch with elevation, an embedded window icon and a per-user data folder. Only
 * the icon is cached, in a static field after its first successful load. Every other property is
 * recomputed on each read. RelaunchElevated starts whatever ExecutablePath resolves to. The
 * Windows-specific members swallow exceptions and return false instead of throwing.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Security.Principal;
using System.Windows.Forms;

namespace BelteNix
{
    internal static class AppInfo
    {
        public const string Copyright = "(C) SOLTAVEX.NET";
        public const string Website = "https://www.soltavex.net";
        public const string Site = "soltavex.net";
        public const string Name = "BelteNix";

        static Icon? _icon;

        public static string VersionText
        {
            get
            {
                var v = typeof(AppInfo).Assembly.GetName().Version;
                return v is null ? $"v.1.0.0" : $"v.{v.Major}.{v.Minor}.{v.Build}";
            }
        }

        [SuppressMessage("Interoperability", "CA1416:Validate platform compatibility",
            Justification = "IsElevated is Windows-only and wrapped in try/catch")]
        public static bool IsElevated
        {
            get
            {
                try
                {
                    using var id = WindowsIdentity.GetCurrent();
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch { return false; }
            }
        }

        /* The .ico baked in as a manifest resource (so it survives singlefile). */
        public static Icon? WindowIcon
        {
            get
            {
                // A failed load leaves the field null, so the next read tries again.
                if (_icon != null) return _icon;
                try
                {
                    using var s = typeof(AppInfo).Assembly.GetManifestResourceStream("BelteNix.app.ico");
                    // A null stream means the resource name is absent from the assembly, and the
                    // property then returns null.
                    if (s != null) _icon = new Icon(s);
                }
                catch { }
                return _icon;
            }
        }

        /* %LocalAppData%\MHSW.NET\BelteNix */
        public static string DataDir
        {
            get
            {
                var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLTAVEX.NET", AppInfo.Name);
                // CreateDirectory does nothing when the folder already exists, so each read
                // guarantees the folder is present but may throw on I/O or permission errors.
                Directory.CreateDirectory(p);
                return p;
            }
        }

        /* Path of this executable (used to relaunch ourselves elevated). */
        public static string ExecutablePath
        {
            get
            {
                try
                {
                    var p = typeof(AppInfo).Assembly.Location;
                    // Assembly.Location is empty when the app is published as a single file, which
                    // triggers the fallback below.
                    if (!string.IsNullOrEmpty(p)) return p;
                }
                catch { }
                return Path.Combine(AppContext.BaseDirectory, "BelteNix.exe");
            }
        }

        /* Relaunch elevated via UAC; returns false if the user cancelled. */
        [SuppressMessage("Interoperability", "CA1416:Validate platform compatibility",
            Justification = "RelaunchElevated is Windows-only and wrapped in try/catch")]
        public static bool RelaunchElevated()
        {
            try
            {
                // Verb only takes effect with UseShellExecute set. A cancelled consent prompt
                // throws, which lands in the catch.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ExecutablePath)
                {
                    UseShellExecute = true,
                    Verb = "runas"
                });
                return true;
            }
            catch { return false; }
        }
    }
}
