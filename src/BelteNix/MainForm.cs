/*
 * Builds the cleaner's single window and runs its two background jobs, a scan and a clean, over
 * the catalogue items ticked in the list. The constructor stacks five rows, wires the events, then
 * loads the catalogue, restoring ticks and options from Settings. Analyze hands the ticked items
 * to a Sweeper on a worker task. Per-item results come back through BeginInvoke into _scan, which
 * the row cells, the tiles, Clean and the report all read. Clean takes only ticked items whose
 * scan found something, asks for confirmation, then empties _scan, so the next clean needs a fresh
 * scan. While a job runs, _working freezes the ticks and Running switches the buttons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace BelteNix
{
    /// <summary>
    /// One window: toolbar, the catalogue as a ticked list, and a log underneath.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Shown as the footer link and written at the foot of every report; SignatureLinkArea
        /// searches this text to decide which part is clickable.
        /// </summary>
        public const string Copyright = "(C) SOLTAVEX.NET";

        /// <summary>
        /// Palette used by the builders below: Plane is the form background, Ink and Muted are the
        /// text colours on it, Dark is the list and log background, and Good marks the elevated
        /// button and a non-zero space tile.
        /// </summary>
        private static readonly Color Plane = Color.FromArgb(240, 242, 245);
        private static readonly Color Ink = Color.FromArgb(30, 34, 40);
        private static readonly Color Muted = Color.FromArgb(120, 126, 136);
        private static readonly Color Dark = Color.FromArgb(24, 26, 30);
        private static readonly Color Alarm = Color.FromArgb(192, 57, 43);
        private static readonly Color Warn = Color.FromArgb(176, 122, 20);
        private static readonly Color Good = Color.FromArgb(35, 130, 75);

        /// <summary>
        /// Outcomes of the most recent clean, null until one has finished. They are kept across
        /// later scans so the last tile and the report can show them; _lastCleanAt is the local
        /// time it finished.
        /// </summary>
        private List<CleanOutcome>? _lastClean;
        private DateTime _lastCleanAt;

        private readonly Button _btnAnalyze = new() { Text = "Analyze" };
        /// <summary>
        /// Clean, Stop and Save report start disabled. Running and the job callbacks enable them
        /// once a scan has results or a job is in progress.
        /// </summary>
        private readonly Button _btnClean = new() { Text = "Clean", Enabled = false };
        private readonly Button _btnStop = new() { Text = "Stop", Enabled = false };
        private readonly Button _btnReport = new() { Text = "Save report...", Enabled = false };
        private readonly Button _btnSafe = new() { Text = "Tick safe only" };
        private readonly Button _btnNone = new() { Text = "Untick all" };
        private readonly Button _btnElevate = new();
        private readonly SupportButton _support = new();
        /// <summary>
        /// The 0 to 365 range matches the clamp WireUp applies when the saved value is restored; 0
        /// means no age filter.
        /// </summary>
        private readonly NumericUpDown _days = new() { Minimum = 0, Maximum = 365, Value = 0, Width = 60 };
        private readonly CheckBox _chkRecycle = new() { Text = "Delete into the Recycle Bin" };
        private readonly Label _lblStatus = new() { Text = "Ready. Press Analyze to see what is there." };
        private readonly ProgressBar _progress = new() { Style = ProgressBarStyle.Continuous, Minimum = 0, Maximum = 100, Visible = false };
        /// <summary>
        /// Checked rows are the selection that scan and clean act on. Each row's Tag holds its
        /// CleanItem, and sub-items 2 and 3 are the file count and size cells that scans fill in.
        /// </summary>
        private readonly BufferedList _list = new()
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            CheckBoxes = true,
            FullRowSelect = true,
            HideSelection = false,
            MultiSelect = true,
            OwnerDraw = false,
            ShowGroups = true,
            BorderStyle = BorderStyle.None,
            BackColor = Dark,
            ForeColor = Color.FromArgb(214, 220, 230),
            Font = new Font("Segoe UI", 9F),
        };
        private readonly ListBox _log = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Dark,
            ForeColor = Color.FromArgb(210, 216, 226),
            BorderStyle = BorderStyle.None,
            Font = new Font("Consolas", 9F),
            IntegralHeight = false,
        };
        private readonly TableLayoutPanel _tiles = new() { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2 };
        private readonly Label[] _tileValues = new Label[4];
        private readonly ToolTip _tips = new();
        private readonly ContextMenuStrip _rowMenu = new();
        /// <summary>
        /// Loaded once at construction; WireUp and LoadCatalog read it and SaveSettings writes it
        /// back.
        /// </summary>
        private readonly Settings _settings = Settings.Load();

        /// <summary>
        /// Catalogue as built by LoadCatalog, in row order. It starts empty, so _items.Count reads
        /// 0 before the catalogue is loaded.
        /// </summary>
        private IReadOnlyList<CleanItem> _items = Array.Empty<CleanItem>();
        /// <summary>
        /// Latest scan result per item Id, with Ids compared case-insensitively. ShowResult fills
        /// it one item at a time, and it is cleared at the start of each scan and after each clean.
        /// Its contents decide whether Clean and Save report are enabled.
        /// </summary>
        private Dictionary<string, ScanResult> _scan = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Source of the running job's token; the Stop button cancels it. Each job creates a new
        /// one.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Set while code ticks or unticks many rows at once, so the ItemChecked handler skips
        /// recomputing the tiles for each row; the bulk method recomputes them once at the end.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// True between Running(true) and Running(false); while it is set, the ItemCheck handler
        /// reverts every tick change in the list.
        /// </summary>
        private bool _working;

        public MainForm()
        {
            Text = "BelteNix - temporary file and cache cleaner" + (AppInfo.IsElevated ? "  (administrator)" : "");
            Icon = AppInfo.WindowIcon;
            Font = new Font("Segoe UI", 9F);
            MinimumSize = new Size(1020, 680);
            Size = new Size(1240, 860);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Plane;
            KeyPreview = true;

            // Five stacked rows: toolbar, list, tiles, log and footer. Only the list row is a
            // percent row, so it takes all the height the four fixed rows leave.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
            };
            // Two toolbar rows, so no button is cut off the right edge.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));

            // Each builder returns a docked panel, placed in its own row top to bottom in the
            // order of the row styles above.
            root.Controls.Add(BuildToolbar(), 0, 0);
            root.Controls.Add(BuildList(), 0, 1);
            root.Controls.Add(BuildTiles(), 0, 2);
            root.Controls.Add(BuildLog(), 0, 3);
            root.Controls.Add(BuildFooter(), 0, 4);
            Controls.Add(root);

            // Events are wired before the catalogue loads. That way the restored day and recycle
            // values are in place, and the row ticks set by LoadCatalog pass through the _busy
            // guard of the ItemChecked handler.
            WireUp();

            Log("BelteNix " + AppInfo.VersionText + " started" + (AppInfo.IsElevated ? " with administrator rights." : " as a standard user."));
            if (!AppInfo.IsElevated)
                Log("Items marked 'admin' will read as zero until the app is restarted elevated.");

            // Done last: rows are ticked from the settings loaded above, and the tiles are filled
            // once the rows exist.
            LoadCatalog();
        }

        /// <summary>
        /// Builds the two-row toolbar on a plain panel with no automatic layout. The local Lay
        /// function sets every bound by hand and runs again on resize, on handle creation and on
        /// DPI change.
        /// </summary>
        Control BuildToolbar()
        {
            var holder = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
            var ageLabel = Caption("Only files older than");
            var dayLabel = Caption("days  (0 = any age)");
            // When the process already runs elevated, the elevate button becomes a disabled, green
            // "Administrator" caption.
            _btnElevate.Text = AppInfo.IsElevated ? "Administrator" : "Run as admin";
            _btnElevate.Enabled = !AppInfo.IsElevated;
            _btnElevate.ForeColor = AppInfo.IsElevated ? Good : Ink;
            _lblStatus.ForeColor = Muted;
            _lblStatus.AutoEllipsis = true;
            _lblStatus.AutoSize = false;
            _chkRecycle.AutoSize = true;
            holder.Controls.AddRange(new Control[]
            {
                _btnAnalyze, _btnClean, _btnStop, _btnReport, ageLabel, _days, dayLabel, _chkRecycle, _btnSafe, _btnNone,
                _btnElevate, _lblStatus, _progress, _support,
            });

            // Every toolbar position is computed from the measured width of each caption
            // in the font it is drawn in.
            void Lay(object? _ = null, EventArgs? _e = null)
            {
                // Example with Scale as identity and a Font.Height of 15: buttonHeight is max(15 +
                // 10, 28) = 28. A larger font makes the buttons taller, but they never go below
                // 28.
                int pad = Scale(10);
                int buttonHeight = Math.Max(Font.Height + Scale(10), Scale(28));
                int rowTop = Scale(4);
                // Row one holds the actions, row two the tick shortcuts, elevation and status.
                int y = rowTop;
                int x = Scale(4);
                // Each Place call returns the right edge of the control it just placed; adding the
                // gap gives the next control's left edge.
                foreach (Control button in new Control[] { _btnAnalyze, _btnClean, _btnStop })
                {
                    x = Place(button, x, Button(button), rowTop, buttonHeight) + Scale(8);
                }
                x = Place(_btnReport, x, Button(_btnReport), rowTop, buttonHeight) + pad * 2;

                // Centres the day box vertically in the button row, because its preferred height
                // is smaller than a button's. For example, a preferred height of 23 gives (28 -
                // 23) / 2 = 2 by integer division.
                int fieldNudge = (buttonHeight - _days.PreferredHeight) / 2;
                x = Place(ageLabel, x, TextWidth(ageLabel) + Scale(4), rowTop, buttonHeight) + Scale(6);
                x = Place(_days, x, Scale(58), rowTop + fieldNudge, _days.PreferredHeight) + Scale(6);
                x = Place(dayLabel, x, TextWidth(dayLabel) + Scale(4), rowTop, buttonHeight) + pad * 2;

                int checkHeight = _chkRecycle.PreferredSize.Height;
                Place(_chkRecycle, x, _chkRecycle.PreferredSize.Width, rowTop + (buttonHeight - checkHeight) / 2, checkHeight);

                // The support button is pinned to the right edge of row one, measured from
                // holder.ClientSize, so it moves with every resize instead of following the flow
                // from the left.
                int supportWidth = _support.PreferredWidth;
                _support.SetBounds(holder.ClientSize.Width - supportWidth - Scale(4), rowTop, supportWidth, buttonHeight);

                // Row two starts one button height plus a 6-unit gap below row one.
                y += buttonHeight + Scale(6);
                x = Scale(4);
                foreach (Control button in new Control[] { _btnSafe, _btnNone })
                {
                    x = Place(button, x, Button(button), y, buttonHeight) + Scale(8);
                }
                x = Place(_btnElevate, x, Button(_btnElevate), y, buttonHeight) + pad * 2;

                // The progress bar takes a fifth of the width, kept between 120 and 220 units.
                int progressWidth = Math.Min(Scale(220), Math.Max(Scale(120), holder.ClientSize.Width / 5));
                // Example with Scale as identity: a 1200-wide holder gives 240, clamped down to
                // 220, and a 500-wide holder gives 100, raised to 120. The bar is 12 units tall
                // and centred in the row.
                _progress.SetBounds(holder.ClientSize.Width - Scale(4) - progressWidth, y + (buttonHeight - Scale(12)) / 2, progressWidth, Scale(12));
                // The status label fills the space between the elevate button and the progress
                // bar, with a floor of 140 units.
                _lblStatus.SetBounds(x, y, Math.Max(Scale(140), _progress.Left - x - pad), buttonHeight);
            }
            // Lay runs on every size change and once the handle exists, when the measured fonts
            // and client sizes are real.
            holder.SizeChanged += Lay;
            holder.HandleCreated += Lay;
            // Looked up by name, because Mono's Windows Forms has no DpiChangedAfterParent.
            typeof(Control).GetEvent("DpiChangedAfterParent")?.AddEventHandler(holder, new EventHandler(Lay));

            _tips.SetToolTip(_btnAnalyze, "Look at every ticked item and add up what is there. Deletes nothing");
            _tips.SetToolTip(_btnClean, "Delete what the table found. You get one confirmation first");
            _tips.SetToolTip(_days, "Leave files touched recently alone - useful for %TEMP%, where a running installer may still need them");
            _tips.SetToolTip(_chkRecycle, "Slower, and skips files too big for the bin, but everything stays recoverable");
            _tips.SetToolTip(_btnSafe, "Tick everything marked Safe and untick the rest");
            _tips.SetToolTip(_btnReport, "Write a self-contained HTML report of the scan - one file, opens offline");
            return holder;
        }

        /// <summary>
        /// Caption labels are fixed-size. Lay gives them a width from TextWidth and the button row
        /// height, and MiddleLeft centres their text vertically in that box.
        /// </summary>
        static Label Caption(string text)
        {
            return new Label
            {
                Text = text,
                ForeColor = Muted,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
            };
        }

        // Lay one control out at an origin and width, returning where the next one begins.
        static int Place(Control control, int x, int width, int y, int height)
        {
            control.SetBounds(x, y, width, height);
            return x + width;
        }

        /// <summary>
        /// Pixel width of the control's text drawn in its own font, as TextRenderer measures it.
        /// </summary>
        static int TextWidth(Control control)
        {
            return TextRenderer.MeasureText(control.Text, control.Font).Width;
        }

        /// <summary>
        /// Button width is the text width plus 24 units of padding, with a minimum of 74. For
        /// example, text measured at 40 gives max(74, 64) = 74.
        /// </summary>
        int Button(Control control) => Math.Max(Scale(74), TextWidth(control) + Scale(24));

        /// <summary>
        /// Every layout constant in the toolbar and the list passes through Dpi.Scale before use.
        /// </summary>
        int Scale(int value) => Dpi.Scale(value);

        /// <summary>
        /// Adds the five columns in the order the sub-item indices rely on: 0 item, 1 risk, 2
        /// files, 3 size, 4 description.
        /// </summary>
        Control BuildList()
        {
            _list.Columns.Add("Item", 290);
            _list.Columns.Add("Risk", 116);
            _list.Columns.Add("Files", 78, HorizontalAlignment.Right);
            _list.Columns.Add("Size", 92, HorizontalAlignment.Right);
            _list.Columns.Add("What it is, and what you lose", 560);

            // The last column takes whatever is left, so the window is never half empty on a wide screen.
            _list.Resize += (_, _) =>
            {
                // Example with Scale as identity: the first four widths sum to 290 + 116 + 78 + 92
                // = 576. A 1200-wide client then gives the last column 1200 - 576 - 4 = 620, and
                // any result under 240 is raised to 240.
                int used = 0;
                for (int i = 0; i < _list.Columns.Count - 1; i++) used += _list.Columns[i].Width;
                _list.Columns[_list.Columns.Count - 1].Width = Math.Max(Scale(240), _list.ClientSize.Width - used - Scale(4));
            };

            var holder = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 8, 4) };
            // The one-pixel padding over a lighter back colour draws a thin border around the
            // borderless list.
            var frame = new Panel { Dock = DockStyle.Fill, Padding = new Padding(1), BackColor = Color.FromArgb(60, 66, 76) };
            frame.Controls.Add(_list);
            holder.Controls.Add(frame);
            return holder;
        }

        /// <summary>
        /// Lays out four tiles as equal 25 % columns, each a 16-pixel title row over a bold value
        /// row. _tileValues keeps the value labels in title order for UpdateTiles.
        /// </summary>
        Control BuildTiles()
        {
            string[] titles = { "Ticked", "Files found", "Space to free", "Freed last clean" };
            var holder = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 2, 8, 4) };
            _tiles.RowStyles.Add(new RowStyle(SizeType.Absolute, 16));
            _tiles.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            for (int i = 0; i < titles.Length; i++)
                _tiles.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));

            for (int i = 0; i < titles.Length; i++)
            {
                _tiles.Controls.Add(new Label
                {
                    Text = titles[i].ToUpperInvariant(),
                    Dock = DockStyle.Fill,
                    ForeColor = Muted,
                    Font = new Font("Segoe UI", 7.5F),
                    TextAlign = ContentAlignment.BottomLeft,
                }, i, 0);
                // Values show "-" until UpdateTiles fills them.
                _tileValues[i] = new Label
                {
                    Text = "-",
                    Dock = DockStyle.Fill,
                    ForeColor = Ink,
                    Font = new Font("Segoe UI", 15F, FontStyle.Bold),
                    TextAlign = ContentAlignment.TopLeft,
                    AutoEllipsis = true,
                };
                _tiles.Controls.Add(_tileValues[i], i, 1);
            }
            holder.Controls.Add(_tiles);
            return holder;
        }

        Control BuildLog()
        {
            var holder = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 8, 2) };
            holder.Controls.Add(_log);
            return holder;
        }

        // The copyright line is the site link: the part from "SOLTAVEX" on is marked
        // as a link, so it opens the site.
        Control BuildFooter()
        {
            var small = new Font("Segoe UI", 8F);
            var footerColor = Color.FromArgb(130, 136, 146);
            var holder = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 8, 8) };
            // The link label is added first and docked right, and the version label docked left,
            // so the two sit at opposite ends of the footer row.
            var signature = new LinkLabel
            {
                Text = Copyright,
                // Docked right at its own width: Mono's LinkLabel draws nothing when it
                // right-aligns its text in a wider box.
                Dock = DockStyle.Right,
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleRight,
                Font = small,
                // Every link state is held at the footer grey on purpose.
                ForeColor = footerColor,
                LinkColor = footerColor,
                ActiveLinkColor = footerColor,
                VisitedLinkColor = footerColor,
                LinkBehavior = LinkBehavior.HoverUnderline,
                LinkArea = SignatureLinkArea,
            };
            // Hovering shifts only the colour, so the signature keeps its width.
            signature.MouseEnter += (_, _) => signature.LinkColor = Ink;
            signature.MouseLeave += (_, _) => signature.LinkColor = footerColor;
            // A click inside the link area opens AppInfo.Website through the shell.
            signature.LinkClicked += (_, _) => OpenWebsite();
            holder.Controls.Add(signature);
            holder.Controls.Add(new Label
            {
                Text = AppInfo.VersionText,
                Dock = DockStyle.Left,
                Width = 120,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = footerColor,
                Font = small,
            });
            return holder;
        }

        static LinkArea SignatureLinkArea
        {
            get
            {
                int start = Copyright.IndexOf("SOLTAVEX", StringComparison.OrdinalIgnoreCase);
                return start < 0 ? new LinkArea(0, Copyright.Length) : new LinkArea(start, Copyright.Length - start);
            }
        }

        /// <summary>
        /// Attaches every event handler first, then restores the day and recycle values. Those two
        /// assignments therefore run through their ValueChanged and CheckedChanged handlers and
        /// write the same values back to _settings.
        /// </summary>
        void WireUp()
        {
            _btnAnalyze.Click += (_, _) => StartAnalyze();
            _btnClean.Click += (_, _) => StartClean();
            _btnStop.Click += (_, _) => _cts?.Cancel();
            _btnReport.Click += (_, _) => SaveReport();
            _btnSafe.Click += (_, _) => TickSafeOnly();
            _btnNone.Click += (_, _) => TickNone();
            _btnElevate.Click += (_, _) => Elevate();
            // The settings follow the controls live, so the values are current whenever they are
            // saved.
            _days.ValueChanged += (_, _) => _settings.OlderThanDays = (int)_days.Value;
            _chkRecycle.CheckedChanged += (_, _) => _settings.ToRecycleBin = _chkRecycle.Checked;

            // ItemChecked fires after a tick has changed; the handler does nothing during bulk
            // updates flagged by _busy.
            _list.ItemChecked += (_, _) => { if (!_busy) UpdateTiles(); };
            // ItemCheck fires before the change, and setting NewValue back to CurrentValue cancels
            // it. The ticked set thus stays as it was when the job started.
            _list.ItemCheck += (_, e) => { if (_working) e.NewValue = e.CurrentValue; };
            BuildRowMenu();
            // A right-click on a row selects that row and opens the row menu at the pointer; a
            // right-click on empty space opens nothing.
            _list.MouseDown += (_, e) =>
            {
                if (e.Button != MouseButtons.Right) return;
                var hit = _list.HitTest(e.Location);
                if (hit.Item != null) { hit.Item.Selected = true; _rowMenu.Show(_list, e.Location); }
            };

            // Clamped first because NumericUpDown throws when Value is set outside its Minimum and
            // Maximum; a saved 500 becomes 365 and a negative value becomes 0.
            _days.Value = Num.Clamp(_settings.OlderThanDays, 0, 365);
            _chkRecycle.Checked = _settings.ToRecycleBin;

            // Ticks and options are saved on every close of the window.
            FormClosing += (_, _) => SaveSettings();
        }

        /// <summary>
        /// Two actions for the selected rows: Open the folder uses only the first selected row,
        /// while Copy the paths takes all of them.
        /// </summary>
        void BuildRowMenu()
        {
            var open = new ToolStripMenuItem("Open the folder");
            open.Click += (_, _) => OpenSelectedFolder();
            var copy = new ToolStripMenuItem("Copy the paths");
            copy.Click += (_, _) => CopySelectedPaths();
            _rowMenu.Items.AddRange(new ToolStripItem[] { open, copy });
        }

        /// <summary>
        /// Rebuilds the list from CleanerCatalog.Build, with one group per distinct group name in
        /// catalogue order and one row per item.
        /// </summary>
        void LoadCatalog()
        {
            _items = CleanerCatalog.Build();
            // _busy stays set through the row loop, so no row's Checked assignment recomputes the
            // tiles. BeginUpdate and EndUpdate hold back repainting until every row is in.
            _busy = true;
            _list.BeginUpdate();
            _list.Items.Clear();
            _list.Groups.Clear();
            // Each group uses its name as both key and header, so the row loop below finds its
            // group by name.
            foreach (var group in _items.Select(i => i.Group).Distinct())
                _list.Groups.Add(new ListViewGroup(group, group));

            foreach (var item in _items)
            {
                var row = new ListViewItem(item.Name)
                {
                    Tag = item,
                    Group = _list.Groups[item.Group],
                };
                // Sub-items are added in column order; the files and size cells hold "-" until a
                // scan fills them.
                row.SubItems.Add(RiskText(item));
                row.SubItems.Add("-");
                row.SubItems.Add("-");
                row.SubItems.Add(item.What);
                // Without this, the row's own colours would override the per-cell colours set on
                // the next two lines.
                row.UseItemStyleForSubItems = false;
                row.SubItems[1].ForeColor = RiskColour(item.Risk);
                row.SubItems[4].ForeColor = Muted;
                // Once a saved tick list exists, it decides every row, and items missing from it
                // start unticked. Without one, each item's DefaultOn applies.
                row.Checked = _settings.HasTickList ? _settings.Ticked.Contains(item.Id) : item.DefaultOn;
                _list.Items.Add(row);
            }
            _list.EndUpdate();
            _busy = false;

            Log($"{_items.Count} item(s) found on this machine, in {_items.Select(i => i.Group).Distinct().Count()} group(s).");
            UpdateTiles();
        }

        /// <summary>
        /// Any Risk other than Safe or Careful falls to "Sensitive". Items that need admin get " -
        /// admin" appended, so a Careful admin item reads "Careful - admin".
        /// </summary>
        static string RiskText(CleanItem item)
        {
            string risk;
            switch (item.Risk)
            {
                case Risk.Safe:
                    risk = "Safe";
                    break;
                case Risk.Careful:
                    risk = "Careful";
                    break;
                default:
                    risk = "Sensitive";
                    break;
            }

            return item.NeedsAdmin ? risk + " - admin" : risk;
        }

        /// <summary>
        /// Same three-way split as RiskText, with Sensitive taking the default branch; these are
        /// light tones meant for the dark list.
        /// </summary>
        static Color RiskColour(Risk risk)
        {
            Color colour;
            switch (risk)
            {
                case Risk.Safe:
                    colour = Color.FromArgb(120, 200, 150);
                    break;
                case Risk.Careful:
                    colour = Color.FromArgb(226, 186, 96);
                    break;
                default:
                    colour = Color.FromArgb(226, 116, 104);
                    break;
            }

            return colour;
        }

        /// <summary>
        /// Reads the current ticks in row order, skipping rows whose Tag is not a CleanItem. The
        /// list is built fresh on each call, so it reflects the rows as they stand.
        /// </summary>
        List<CleanItem> Ticked()
        {
            return _list.Items.Cast<ListViewItem>()
                .Where(r => r != null && r.Checked && r.Tag is CleanItem)
                .Select(r => (CleanItem)r.Tag!)
                .ToList();
        }

        /// <summary>
        /// Ticks exactly the Safe items and unticks every other row. _busy is set so the tiles are
        /// recomputed once at the end rather than once per row.
        /// </summary>
        void TickSafeOnly()
        {
            _busy = true;
            foreach (ListViewItem row in _list.Items)
                row.Checked = ((CleanItem)row.Tag!).Risk == Risk.Safe;
            _busy = false;
            UpdateTiles();
        }

        void TickNone()
        {
            _busy = true;
            foreach (ListViewItem row in _list.Items)
                row.Checked = false;
            _busy = false;
            UpdateTiles();
        }

        /// <summary>
        /// Scans the ticked items on a worker task. Old results and cells are cleared first, so
        /// Running(true) finds _scan empty and keeps Clean and Save report disabled.
        /// </summary>
        void StartAnalyze()
        {
            var chosen = Ticked();
            if (chosen.Count == 0) { Log("Nothing is ticked."); return; }

            _scan.Clear();
            foreach (ListViewItem row in _list.Items)
            {
                row.SubItems[2].Text = "-";
                row.SubItems[3].Text = "-";
            }

            Running(true, "Looking...");
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // The sweeper receives the day filter and recycle choice as plain values now, so later
            // changes to those controls do not reach the running scan.
            var sweeper = new Sweeper((int)_days.Value, _chkRecycle.Checked);
            Throttle(sweeper, "Analyzing");
            // Scanned is raised from the worker thread. BeginInvoke moves each result onto the UI
            // thread, where ShowResult stores it in _scan and fills its row.
            sweeper.Scanned += result => BeginInvoke(new Action(() => ShowResult(result)));

            // The task turns every outcome into a tuple instead of throwing: a stop or an error
            // returns an empty list with a flag or a message. The continuation can therefore read
            // task.Result without it throwing.
            _ = Task.Run(() =>
            {
                try { return (Results: sweeper.Scan(chosen, token), Error: (string?)null, Cancelled: false); }
                catch (OperationCanceledException) { return (Results: new List<ScanResult>(), Error: (string?)null, Cancelled: true); }
                catch (Exception ex) { return (Results: new List<ScanResult>(), Error: ex.Message, Cancelled: false); }
            }).ContinueWith(task =>
            {
                // ContinueWith runs on a thread-pool thread, so all UI work is posted again
                // through BeginInvoke.
                var (results, error, cancelled) = task.Result;
                BeginInvoke(new Action(() =>
                {
                    Running(false, "");
                    // On a stop or failure, results already delivered through Scanned stay in
                    // _scan and in the rows. Running(false) has just enabled Clean and Save report
                    // based on them.
                    if (cancelled) { Log("Scan stopped."); _lblStatus.Text = "Scan stopped."; return; }
                    if (error != null) { Log("Scan failed: " + error); _lblStatus.Text = "Scan failed."; return; }

                    long bytes = results.Sum(r => r.Bytes);
                    int files = results.Sum(r => r.Files);
                    // Clean is enabled when files were found, or when an item whose Special action
                    // is not Files reports bytes without counting any files.
                    _btnClean.Enabled = files > 0 || results.Any(r => r.Item.Special != SpecialAction.Files && r.Bytes > 0);
                    _btnReport.Enabled = results.Count > 0;
                    _lblStatus.Text = $"Found {Format.Size(bytes)} in {files:N0} file(s).";
                    Log($"Scan finished: {Format.Size(bytes)} in {files:N0} file(s) across {results.Count} item(s).");
                    // Notes equal to "empty" are not logged; every other note is.
                    foreach (var r in results.Where(r => r.Note != null && r.Note != "empty"))
                        Log($"{r.Item.Group} - {r.Item.Name}: {r.Note}.");
                    UpdateTiles();
                }));
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Stores one item's result and updates the matching row, found by reference to the same
        /// CleanItem in its Tag. A result for an item with no row is stored but shown nowhere.
        /// </summary>
        void ShowResult(ScanResult result)
        {
            _scan[result.Item.Id] = result;
            foreach (ListViewItem row in _list.Items)
            {
                if (row.Tag != result.Item) continue;
                row.SubItems[2].Text = Format.Count(result.Files);
                row.SubItems[3].Text = Format.Size(result.Bytes);
                // Dim a row that came back empty, so the eye is drawn to what matters.
                row.SubItems[3].ForeColor = result.Bytes > 0 ? Color.FromArgb(226, 232, 242) : Muted;
                break;
            }
            UpdateTiles();
        }

        /// <summary>
        /// Cleans only ticked items whose stored scan result has something, so an item ticked after
        /// the scan, or never scanned, is skipped. Nothing runs unless Confirm returns OK.
        /// </summary>
        void StartClean()
        {
            var chosen = Ticked().Where(i => _scan.TryGetValue(i.Id, out var r) && r.HasAnything).ToList();
            if (chosen.Count == 0) { Log("Nothing found to clean - run Analyze first."); return; }
            if (!Confirm(chosen)) { Log("Clean cancelled."); return; }

            Running(true, "Cleaning...");
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // The recycle choice is read once and used both by the sweeper and in the wording of
            // the finish message.
            bool recycle = _chkRecycle.Checked;
            var sweeper = new Sweeper((int)_days.Value, recycle);
            Throttle(sweeper, "Cleaning");

            _ = Task.Run(() =>
            {
                // Clean can return normally after a stop, so cancellation is read from the token
                // once it returns. A thrown OperationCanceledException also counts as a stop, with
                // no outcomes.
                try { return (Outcomes: sweeper.Clean(chosen, token), Error: (string?)null, Cancelled: token.IsCancellationRequested); }
                catch (OperationCanceledException) { return (Outcomes: new List<CleanOutcome>(), Error: (string?)null, Cancelled: true); }
                catch (Exception ex) { return (Outcomes: new List<CleanOutcome>(), Error: ex.Message, Cancelled: false); }
            }).ContinueWith(task =>
            {
                var (outcomes, error, cancelled) = task.Result;
                BeginInvoke(new Action(() =>
                {
                    Running(false, "");
                    // A failure returns before _lastClean and _scan are touched, so the previous
                    // scan stays in place.
                    if (error != null) { Log("Clean failed: " + error); _lblStatus.Text = "Clean failed."; return; }

                    // A stopped clean also records its partial outcomes as the last clean, which
                    // the fourth tile and the report then show.
                    _lastClean = outcomes;
                    _lastCleanAt = DateTime.Now;
                    long bytes = outcomes.Sum(o => o.Bytes);
                    int files = outcomes.Sum(o => o.Files);
                    int locked = outcomes.Sum(o => o.Locked);

                    string how = recycle ? "moved to the Recycle Bin" : "deleted";
                    _lblStatus.Text = (cancelled ? "Stopped after " : "Done - ") + Format.Size(bytes) + " freed.";
                    Log($"{(cancelled ? "Stopped: " : "Clean finished: ")}{files:N0} file(s) {how}, {Format.Size(bytes)} freed.");
                    if (locked > 0) Log($"{locked:N0} file(s) were in use or not ours to touch and were left alone.");
                    // At most five errors are logged per item, so one failing item cannot fill the
                    // 400-line log.
                    foreach (var o in outcomes.Where(o => o.Errors.Count > 0))
                        foreach (var e in o.Errors.Take(5))
                            Log($"{o.Item.Name}: {e}");

                    // The scan is discarded after every finished or stopped clean, because its
                    // numbers no longer describe the disk. Clean stays off until the next Analyze.
                    _scan.Clear();
                    foreach (ListViewItem row in _list.Items)
                    {
                        row.SubItems[2].Text = "-";
                        row.SubItems[3].Text = "-";
                    }
                    _btnClean.Enabled = false;
                    UpdateTiles();
                }));
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Builds the confirmation text from the stored scan numbers of the chosen items, grouped
        /// by catalogue group. It then adds sections for Sensitive items, for programs Sweeper
        /// reports as still running, and for permanent deletion.
        /// </summary>
        bool Confirm(List<CleanItem> items)
        {
            long bytes = items.Sum(i => _scan.TryGetValue(i.Id, out var r) ? r.Bytes : 0);
            int files = items.Sum(i => _scan.TryGetValue(i.Id, out var r) ? r.Files : 0);

            var sb = new StringBuilder();
            sb.AppendLine(_chkRecycle.Checked
                ? $"Move {files:N0} file(s), {Format.Size(bytes)}, into the Recycle Bin?"
                : $"Permanently delete {files:N0} file(s), {Format.Size(bytes)}?");
            sb.AppendLine();
            foreach (var group in items.GroupBy(i => i.Group))
                sb.AppendLine("  " + group.Key + ": " + string.Join(", ", group.Select(i => i.Name)));

            var sensitive = items.Where(i => i.Risk == Risk.Sensitive).ToList();
            if (sensitive.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("This includes items that lose something you will notice:");
                foreach (var i in sensitive) sb.AppendLine("  - " + i.Group + " " + i.Name + " - " + i.What);
            }

            // RunningBlockers returns names to list; an empty list leaves the section out.
            var blockers = Sweeper.RunningBlockers(items);
            if (blockers.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Still running: " + string.Join(", ", blockers) + ".");
                sb.AppendLine("Their files are held open, so far less will be freed than the scan found.");
            }
            if (!_chkRecycle.Checked) { sb.AppendLine(); sb.AppendLine("Deleted files do not go to the Recycle Bin and cannot be brought back."); }

            // Cancel is the default button, so pressing Enter dismisses the dialog without
            // deleting. The icon becomes a warning when any Sensitive item is included.
            var answer = MessageBox.Show(this, sb.ToString(), "BelteNix - confirm",
                MessageBoxButtons.OKCancel,
                sensitive.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2);
            return answer == DialogResult.OK;
        }

        /// <summary>
        /// Single switch for job state. While on, Analyze, Clean, Save report and the tick
        /// shortcuts are disabled and Stop is enabled. When off, Clean and Save report are enabled
        /// from whatever _scan holds at that moment. An empty status leaves the label text
        /// unchanged.
        /// </summary>
        void Running(bool on, string status)
        {
            _working = on;
            _btnAnalyze.Enabled = !on;
            _btnClean.Enabled = !on && _scan.Values.Any(r => r.HasAnything);
            _btnReport.Enabled = !on && _scan.Count > 0;
            _btnSafe.Enabled = _btnNone.Enabled = !on;
            _btnStop.Enabled = on;
            _progress.Visible = on;
            // The bar is reset to 0 at the start of each job; ShowProgress moves it from there.
            if (on) _progress.Value = 0;
            if (status.Length > 0) _lblStatus.Text = status;
            Cursor = on ? Cursors.AppStarting : Cursors.Default;
        }

        // Progress that carries a file count is repainted at most every 150 ms;
        // progress without one always gets through.
        void Throttle(Sweeper sweeper, string verb)
        {
            var clock = Stopwatch.StartNew();
            // Starting at -150 lets the first report through at once: at 0 ms, 0 - (-150) = 150,
            // which is not under 150. After a paint at 0 ms, a report at 100 ms is dropped and one
            // at 160 ms passes.
            long lastPaint = -150;
            // The handler runs on the worker thread. The clock and lastPaint are captured per call
            // to Throttle, so each job starts with its own timing.
            sweeper.Progressed += progress =>
            {
                long elapsed = clock.ElapsedMilliseconds;
                if (progress.Files > 0 && elapsed - lastPaint < 150) return;
                lastPaint = elapsed;
                BeginInvoke(new Action(() => ShowProgress(progress, verb)));
            };
        }

        /// <summary>
        /// Example: Index 2 of Total 8 gives 25 % and the label "3/8", since Index counts from
        /// zero. A Total of 0 gives 0 % instead of dividing by zero.
        /// </summary>
        void ShowProgress(Sweeper.SweepProgress progress, string verb)
        {
            int percent = progress.Total <= 0 ? 0 : (int)(100.0 * progress.Index / progress.Total);
            // Clamped because ProgressBar throws when Value is outside its Minimum and Maximum.
            _progress.Value = Num.Clamp(percent, 0, 100);
            string counted = progress.Files > 0 ? $" - {progress.Files:N0} file(s), {Format.Size(progress.Bytes)}" : "";
            _lblStatus.Text = $"{verb} {progress.Index + 1}/{progress.Total} ({percent} %) - {progress.Item.Name}{counted}";

            // The cells change here only when files were counted; the final numbers come from
            // ShowResult when the item's result arrives.
            if (progress.Files <= 0) return;
            // Fill this row as it is found, so a long scan is visibly producing numbers
            // rather than sitting still until every folder has been measured.
            foreach (ListViewItem row in _list.Items)
            {
                if (row == null || row.Tag != progress.Item) continue;
                row.SubItems[2].Text = Format.Count(progress.Files);
                row.SubItems[3].Text = Format.Size(progress.Bytes);
                break;
            }
        }

        /// <summary>
        /// Totals only the ticked items that have a stored result, so unticking a scanned row
        /// lowers Files found and Space to free at once. For example, ticked items holding 3 MB and
        /// 0 MB, next to an unticked one holding 5 MB, total 3 MB.
        /// </summary>
        void UpdateTiles()
        {
            var ticked = Ticked();
            long bytes = ticked.Sum(i => _scan.TryGetValue(i.Id, out var r) ? r.Bytes : 0);
            int files = ticked.Sum(i => _scan.TryGetValue(i.Id, out var r) ? r.Files : 0);
            _tileValues[0].Text = $"{ticked.Count} / {_items.Count}";
            _tileValues[1].Text = files > 0 ? files.ToString("N0") : "-";
            _tileValues[2].Text = bytes > 0 ? Format.Size(bytes) : "-";
            _tileValues[2].ForeColor = bytes > 0 ? Good : Ink;
            // The last tile reads _lastClean, which outlives later scans, and shows the freed size
            // even when it is zero.
            _tileValues[3].Text = _lastClean == null ? "-" : Format.Size(_lastClean.Sum(o => o.Bytes));
        }

        /// <summary>
        /// Appends a timestamped line, drops the oldest lines beyond 400, and scrolls so the newest
        /// line is visible. BeginUpdate batches the add and the removals into one repaint.
        /// </summary>
        void Log(string message)
        {
            _log.BeginUpdate();
            _log.Items.Add(System.DateTime.Now.ToString("HH:mm:ss", CultureInfo.CurrentCulture) + "  " + message);
            while (_log.Items.Count > 400) _log.Items.RemoveAt(0);
            _log.TopIndex = _log.Items.Count - 1;
            _log.EndUpdate();
        }

        /// <summary>
        /// Writes the current control values and the Ids of the ticked rows; called when the window
        /// closes and before relaunching elevated.
        /// </summary>
        void SaveSettings()
        {
            _settings.OlderThanDays = (int)_days.Value;
            _settings.ToRecycleBin = _chkRecycle.Checked;
            _settings.Save(Ticked().Select(i => i.Id));
        }

        /// <summary>
        /// Settings are saved first, so the elevated instance starts with the same ticks and
        /// options. This window closes only when RelaunchElevated reports success.
        /// </summary>
        void Elevate()
        {
            SaveSettings();
            if (AppInfo.RelaunchElevated()) Close();
            else Log("The elevation prompt was refused.");
        }

        /// <summary>
        /// Opens, through the shell, the root of the first existing path of the first selected row.
        /// An item with no existing path only produces a log line.
        /// </summary>
        void OpenSelectedFolder()
        {
            if (_list.SelectedItems.Count == 0) return;
            var item = (CleanItem)_list.SelectedItems[0].Tag!;
            string? root = item.Paths.FirstOrDefault(p => p.Exists)?.Root;
            if (root == null) { Log(item.Name + " has no folder to open."); return; }
            try { Process.Start(new ProcessStartInfo(root) { UseShellExecute = true }); }
            catch (Exception ex) { Log("Could not open " + root + ": " + ex.Message); }
        }

        /// <summary>
        /// Collects the roots of all paths of every selected row, drops exact (case-sensitive)
        /// duplicates, and copies them one per line. Clipboard errors are logged rather than
        /// thrown.
        /// </summary>
        void CopySelectedPaths()
        {
            var paths = _list.SelectedItems.Cast<ListViewItem>()
                .SelectMany(r => ((CleanItem)r.Tag!).Paths).Select(p => p.Root).Distinct().ToList();
            if (paths.Count == 0) return;
            try { Clipboard.SetText(string.Join(Environment.NewLine, paths)); Log($"{paths.Count} path(s) copied."); }
            catch (Exception ex) { Log("Could not copy: " + ex.Message); }
        }

        // One portable HTML file of the scan and the last clean. It writes only the
        // file it is asked to write, and opens it straight away.
        void SaveReport()
        {
            if (_scan.Count == 0) { Log("Nothing to report - run Analyze first."); return; }

            // The suggested name combines the machine name with the local date and time, to the
            // minute.
            using var dialog = new SaveFileDialog
            {
                Title = "Save report",
                Filter = "HTML report (*.html)|*.html",
                FileName = $"BelteNix-{Environment.MachineName}-{DateTime.Now:yyyyMMdd-HHmm}.html",
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;

            try
            {
                string html = ReportBuilder.Build(_scan.Values.ToList(), _lastClean, _lastCleanAt, (int)_days.Value, _chkRecycle.Checked);
                // Written as UTF-8 without a byte-order mark; the page itself declares utf-8 in
                // its meta tag.
                File.WriteAllText(dialog.FileName, html, new UTF8Encoding(false));
                Log("Report written to " + dialog.FileName);
                // Opened with the shell's handler for .html. A failure in building, writing or
                // opening lands in the catch below.
                Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log("Could not write the report: " + ex.Message);
                MessageBox.Show(this, "The report could not be written.\r\n\r\n" + ex.Message,
                    "BelteNix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// A failure to start the shell handler is logged, not shown in a dialog.
        /// </summary>
        void OpenWebsite()
        {
            try
            {
                Process.Start(new ProcessStartInfo(AppInfo.Website) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log("Could not open " + AppInfo.Website + ": " + ex.Message);
            }
        }

        /// <summary>
        /// F1 opens the help window modally. F5 starts a scan only while Analyze is enabled, which
        /// Running prevents during a job. Returning true marks the key as handled; other keys go to
        /// the base class.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F1)
            {
                using var help = new HelpForm();
                help.ShowDialog(this);
                return true;
            }
            if (keyData == Keys.F5 && _btnAnalyze.Enabled)
            {
                StartAnalyze();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
