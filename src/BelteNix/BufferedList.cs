using System.Windows.Forms;

namespace BelteNix;

/// <summary>
/// The catalogue's ListView, double-buffered so rows filling in during a scan do not flicker.
/// </summary>
internal sealed class BufferedList : ListView
{
    public BufferedList()
    {
        DoubleBuffered = true;
    }
}
