using System.Drawing;
using System.Drawing.Drawing2D;

namespace Shotbox.UI;

/// <summary>
/// Einfache, programmatisch gezeichnete Tray-Symbole — keine Bild-Assets. Beide
/// Symbole haben dieselbe Form: im Ruhezustand blau, während einer Aufnahme rot.
/// </summary>
public static class TrayIcons
{
    /// <summary>
    /// Both icons are drawn once, when the class is first used, and reused from then on.
    /// </summary>
    public static Icon Idle { get; } = Create(Color.FromArgb(0x4C, 0xC2, 0xFF));
    public static Icon Recording { get; } = Create(Color.FromArgb(0xFF, 0x5C, 0x5C));

    private static Icon Create(Color color)
    {
        // 32×32 pixels; the circle spans 0 to 31 so its anti-aliased edge stays inside the bitmap.
        using var bitmap = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            // Alpha 0xE6 makes the dark disc slightly translucent against the taskbar.
            using var background = new SolidBrush(Color.FromArgb(0xE6, 0x0B, 0x0E, 0x14));
            using var ink = new SolidBrush(color);
            g.FillEllipse(background, 0, 0, 31, 31);
            g.FillRectangle(ink, 8, 11, 16, 12);    // Körper …
            g.FillRectangle(ink, 12, 8, 8, 4);      // … mit Aufsatz oben
            using var center = new SolidBrush(Color.FromArgb(0x0B, 0x0E, 0x14));
            g.FillEllipse(center, 13, 14, 6, 6);    // … und Loch in der Mitte
        }
        // GetHicon creates a separate icon handle, so disposing the bitmap afterwards does not
        // affect the returned icon.
        return Icon.FromHandle(bitmap.GetHicon());
    }
}
