/*
 * Builds a fixed-size modal help dialog: an intro paragraph, a two-column table generated from the
 * Rows array, a support section with a link, and a Close button, stacked in one outer
 * single-column table. Every control is auto-sized, so the form takes its size from its content
 * and not from fixed dimensions. All pixel values in the layout go through the private
 * LogicalToDeviceUnits, which hands them to Dpi.Scale. F1, Enter and Escape all dismiss the
 * dialog.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BelteNix
{
	internal sealed class HelpForm : Form
	{
		private const string Title = "BelteNix - help";

		private const string Intro =
			"BelteNix frees disk space by emptying the temporary folders and caches Windows, your "
			+ "browsers and your applications fill up and never clear out. Nothing happens until you "
			+ "ask for it twice: Analyze only measures, and Clean asks once more before a single file "
			+ "goes. Tick what you want gone - the list starts with the items that cost you nothing.";

		private const string Thanks =
			"BelteNix is free, and it stays free. If it won you back a few gigabytes, you can buy me a "
			+ "coffee - that is what pays for the evenings that go into these tools. Thank you!";

		/// <summary>
		/// Plane is the window background, Ink the main text, Muted the row descriptions, and
		/// Accent the headings and the link.
		/// </summary>
		private static readonly Color Plane = Color.FromArgb(240, 242, 245);
		private static readonly Color Ink = Color.FromArgb(30, 34, 40);
		private static readonly Color Muted = Color.FromArgb(120, 126, 136);
		private static readonly Color Accent = Color.FromArgb(30, 110, 170);
		/// <summary>
		/// Static fonts are created once and shared by every instance; headings and row names use
		/// the bold one.
		/// </summary>
		private static readonly Font UiFont = new Font("Segoe UI", 9f);
		private static readonly Font UiBold = new Font("Segoe UI", 9f, FontStyle.Bold);

		// Each entry is a heading (empty left) or one row: what it is called, what it does.
		private static readonly (string What, string How)[] Rows =
		{
			("", "How it works"),
			("1. Tick", "The table lists only what this machine actually has. Tick what may go"),
			("2. Analyze", "Measures every ticked item and fills in the files and size columns. Deletes nothing"),
			("3. Clean", "Deletes what was measured, after one confirmation that names what is about to go"),
			("", "The toolbar"),
			("Analyze (F5)", "Look again - after installing something, or after a clean"),
			("Clean", "Delete what the scan found. Greyed out until there is something to delete"),
			("Stop", "Abandon a scan or a clean. What was already deleted stays deleted"),
			("Save report...", "Write a self-contained HTML report - one file, opens offline"),
			("Only files older than", "Leaves recent files alone. Useful for %TEMP%, where a running installer may still need its files"),
			("Delete into the Recycle Bin", "Slower and skips files too big for the bin, but everything stays recoverable"),
			("Tick safe only", "Tick everything marked Safe and untick the rest - the setting to come back to"),
			("Run as admin", "Restart elevated. Without it the items marked 'admin' read as zero"),
			("Support", "The coffee cup - opens the support page in the browser"),
			("", "The three risk levels"),
			("Safe", "Regenerates itself. You lose nothing but the time it takes to rebuild"),
			("Careful", "Costs a one-off slowdown - a cache that took a while to warm up"),
			("Sensitive", "Loses something you will notice: signed-in sessions, history, open tabs, the recycle bin"),
			("", "Keys"),
			("F1", "This help"),
			("F5", "Analyze again"),
			("Right-click a row", "Open the folder, or copy its paths"),
			("", "Good to know"),
			("Nothing else is touched", "Only the folders built into the app are ever walked. There is no wildcard to type and no folder to add"),
			("Downloads and Documents", "Are not in the list and will not be - nothing in them comes back on its own"),
			("Files in use", "Are counted and stepped over, never forced. Close the browser first and the scan frees far more"),
			("Your ticks are kept", "In %LOCALAPPDATA%\\SOLTAVEX.NET\\BelteNix\\settings.txt - delete it to go back to the defaults")
		};

		public HelpForm()
		{
			Text = Title;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MinimizeBox = MaximizeBox = false;
			ShowIcon = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			// The 96 DPI base tells Dpi auto-scaling which resolution the layout was designed at.
			AutoScaleDimensions = new SizeF(96f, 96f);
			AutoScaleMode = AutoScaleMode.Dpi;
			BackColor = Plane;
			Font = UiFont;
			// KeyPreview lets the form see key events before the focused control does.
			KeyPreview = true;

			// The outer table has four rows, top to bottom: intro, help rows, support section,
			// Close button.
			TableLayoutPanel all = new TableLayoutPanel
			{
				Dock = DockStyle.Fill,
				ColumnCount = 1,
				RowCount = 4,
				AutoSize = true,
				AutoSizeMode = AutoSizeMode.GrowAndShrink,
				Padding = new Padding(LogicalToDeviceUnits(18), LogicalToDeviceUnits(16),
					LogicalToDeviceUnits(18), LogicalToDeviceUnits(10))
			};
			// Without a RowStyle for each row, the rows would not size to their content.
			for (int i = 0; i < 4; i++)
				all.RowStyles.Add(new RowStyle(SizeType.AutoSize));

			Label intro = NewLabel(Intro, Ink, UiFont);
			// A maximum width with height 0 makes the auto-sized label wrap at 580 logical pixels
			// while its height grows freely.
			intro.MaximumSize = new Size(LogicalToDeviceUnits(580), 0);
			intro.Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(2));
			all.Controls.Add(intro, 0, 0);
			all.Controls.Add(BuildRows(), 0, 1);
			all.Controls.Add(BuildSupport(), 0, 2);

			// Setting DialogResult means a click closes a modal ShowDialog without a handler.
			// Anchoring to the right pushes the button to the right edge of its cell.
			Button close = new Button
			{
				Text = "Close",
				DialogResult = DialogResult.OK,
				AutoSize = true,
				AutoSizeMode = AutoSizeMode.GrowAndShrink,
				Anchor = AnchorStyles.Right,
				Margin = new Padding(0, LogicalToDeviceUnits(14), 0, 0),
				Padding = new Padding(LogicalToDeviceUnits(14), LogicalToDeviceUnits(3),
					LogicalToDeviceUnits(14), LogicalToDeviceUnits(3))
			};
			all.Controls.Add(close, 0, 3);

			Controls.Add(all);
			// Using the same button for accept and cancel makes both Enter and Escape close the
			// dialog.
			AcceptButton = close;
			CancelButton = close;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
		}

		/// <summary>
		/// Mono's Windows Forms has no Control.LogicalToDeviceUnits, so this form's calls scale here.
		/// </summary>
		private new int LogicalToDeviceUnits(int value) => Dpi.Scale(value);

		/// <summary>
		/// Adds one table row per Rows entry, in array order. An entry with an empty What becomes a
		/// bold accent heading spanning both columns. Any other entry becomes a bold name in column
		/// 0 and a wrapped, muted description in column 1.
		/// </summary>
		private Control BuildRows()
		{
			TableLayoutPanel t = new TableLayoutPanel
			{
				ColumnCount = 2,
				AutoSize = true,
				AutoSizeMode = AutoSizeMode.GrowAndShrink,
				Margin = new Padding(0)
			};
			t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

			// The row counter advances for headings as well as item rows. For example, "How it
			// works" lands in row 0, and "The toolbar" lands in row 4 after the three numbered
			// steps.
			int row = 0;
			foreach ((string what, string how) in Rows)
			{
				t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
				if (what.Length == 0)
				{
					Label heading = NewLabel(how, Accent, UiBold);
					// Every heading except the one in row 0 gets a 14-pixel top gap, which
					// separates it from the group above.
					heading.Margin = new Padding(0, row == 0 ? 0 : LogicalToDeviceUnits(14), 0,
						LogicalToDeviceUnits(4));
					t.Controls.Add(heading, 0, row);
					t.SetColumnSpan(heading, 2);
				}
				else
				{
					Label name = NewLabel(what, Ink, UiBold);
					// The 20-pixel right margin is the gutter between the name column and the
					// descriptions.
					name.Margin = new Padding(0, LogicalToDeviceUnits(2), LogicalToDeviceUnits(20),
						LogicalToDeviceUnits(2));
					t.Controls.Add(name, 0, row);

					Label desc = NewLabel(how, Muted, UiFont);
					// Descriptions wrap at 430 logical pixels, so long entries such as the
					// settings path grow taller rather than wider.
					desc.MaximumSize = new Size(LogicalToDeviceUnits(430), 0);
					desc.Margin = new Padding(0, LogicalToDeviceUnits(2), 0, LogicalToDeviceUnits(2));
					t.Controls.Add(desc, 1, row);
				}
				row++;
			}
			return t;
		}

		/// <summary>
		/// Stacks three auto-sized rows: a "Support" heading, the thanks note wrapped at the same
		/// width as the intro, and a link. A 16-pixel top margin separates it from the help rows.
		/// </summary>
		private Control BuildSupport()
		{
			TableLayoutPanel s = new TableLayoutPanel
			{
				ColumnCount = 1,
				RowCount = 3,
				AutoSize = true,
				AutoSizeMode = AutoSizeMode.GrowAndShrink,
				Margin = new Padding(0, LogicalToDeviceUnits(16), 0, 0)
			};
			for (int i = 0; i < 3; i++)
				s.RowStyles.Add(new RowStyle(SizeType.AutoSize));

			Label title = NewLabel("Support", Accent, UiBold);
			title.Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(4));
			s.Controls.Add(title, 0, 0);

			Label note = NewLabel(Thanks, Ink, UiFont);
			note.MaximumSize = new Size(LogicalToDeviceUnits(580), 0);
			s.Controls.Add(note, 0, 1);

			LinkLabel link = new LinkLabel
			{
				Text = "https://buy.stripe.com/PAYMENT_LINK_ID",
				AutoSize = true,
				Font = UiFont,
				LinkColor = Accent,
				ActiveLinkColor = Accent,
				VisitedLinkColor = Accent,
				LinkBehavior = LinkBehavior.HoverUnderline,
				Margin = new Padding(0, LogicalToDeviceUnits(6), 0, 0)
			};
			// The handler does not read the link text; the page to open is left to
			// SupportButton.OpenPage, which receives this form.
			link.LinkClicked += (_, _) => SupportButton.OpenPage(this);
			s.Controls.Add(link, 0, 2);
			return s;
		}

		/// <summary>
		/// Shared label factory with the given colour and font. Its 2-pixel margin is not
		/// DPI-scaled, and every caller except the thanks note replaces it with scaled values.
		/// </summary>
		private static Label NewLabel(string text, Color colour, Font font)
		{
			return new Label
			{
				Text = text,
				ForeColor = colour,
				Font = font,
				AutoSize = true,
				Margin = new Padding(0, 2, 0, 2)
			};
		}

		/// <summary>
		/// F1, the key listed as opening this help, also closes it; returning true marks it
		/// handled. Other keys go to the base class, which also applies AcceptButton and
		/// CancelButton.
		/// </summary>
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if (keyData == Keys.F1)
			{
				Close();
				return true;
			}
			return base.ProcessCmdKey(ref msg, keyData);
		}
	}
}
