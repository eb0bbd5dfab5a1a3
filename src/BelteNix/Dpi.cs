using System;
using System.Drawing;

namespace BelteNix;

/// <summary>
/// Converts 96-DPI logical units to device pixels at the screen's DPI. It stands in for
/// Control.LogicalToDeviceUnits, which Mono's Windows Forms does not have.
/// </summary>
internal static class Dpi
{
    private static readonly float ScreenDpi = ReadScreenDpi();

    public static int Scale(int value) => (int)Math.Round(value * ScreenDpi / 96f);

    private static float ReadScreenDpi()
    {
        using var screen = Graphics.FromHwnd(IntPtr.Zero);
        return screen.DpiX;
    }
}
