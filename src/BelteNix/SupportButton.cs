using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace BelteNix;

/// <summary>
/// The toolbar's coffee cup: a click opens the support page in the browser. Nothing is paid or
/// checked inside the program.
/// </summary>
internal sealed class SupportButton : Button
{
    /// <summary>The support address the help dialog shows.</summary>
    public const string Page = "https://buy.stripe.com/PAYMENT_LINK_ID";

    public SupportButton()
    {
        Text = "\u2615 Support";
        Click += (_, _) => OpenPage(FindForm());
    }

    /// <summary>
    /// Sized as MainForm sizes its buttons: the caption plus 24 units of padding, at least 74 units.
    /// </summary>
    public int PreferredWidth => Math.Max(Dpi.Scale(74), TextRenderer.MeasureText(Text, Font).Width + Dpi.Scale(24));

    /// <summary>
    /// Opens the support page; when that fails, a message box owned by owner says so.
    /// </summary>
    public static void OpenPage(IWin32Window? owner)
    {
        try
        {
            Process.Start(new ProcessStartInfo(Page) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, "The support page could not be opened: " + Page + "\r\n\r\n" + ex.Message,
                "BelteNix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
