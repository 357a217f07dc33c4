using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Shotbox.Capture;

/// <summary>Bildschirmfotos in Koordinaten des Virtuellen Bildschirms.</summary>
public static class ScreenCapture
{
    /// <summary>Alle Bildschirme zusammen; links oder oben kann er negativ beginnen.</summary>
    public static Rectangle VirtualScreenBounds => SystemInformation.VirtualScreen;

    public static Bitmap CaptureRegion(Rectangle region)
    {
        var bitmap = new Bitmap(region.Width, region.Height);
        using var g = Graphics.FromImage(bitmap);
        g.CopyFromScreen(region.Location, Point.Empty, region.Size);
        return bitmap;
    }

    /// <summary>Rahmen des Vordergrundfensters oder null, wenn es keins gibt.</summary>
    public static Rectangle? ForegroundWindowBounds()
    {
        var window = NativeMethods.GetForegroundWindow();
        // The extended frame bounds leave out the invisible resize border that GetWindowRect
        // counts.
        if (window == IntPtr.Zero
            || NativeMethods.DwmGetWindowAttribute(window, NativeMethods.DWMWA_EXTENDED_FRAME_BOUNDS,
                out var rect, Marshal.SizeOf<NativeMethods.RECT>()) != 0)
        {
            return null;
        }
        var bounds = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
        return bounds.Width > 0 && bounds.Height > 0 ? bounds : null;
    }
}
