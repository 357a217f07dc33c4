using System.Windows;
using System.Windows.Interop;

namespace Shotbox.UI;

/// <summary>Dunkle Titelleiste wie bei den Windows-eigenen Fenstern im dunklen Modus.</summary>
public static class DarkTitleBar
{
    public static void Apply(Window window)
    {
        var enabled = 1;
        // Windows versions without the attribute answer with an error code, and the bar stays
        // light.
        NativeMethods.DwmSetWindowAttribute(new WindowInteropHelper(window).Handle,
            NativeMethods.DWMWA_USE_IMMERSIVE_DARK_MODE, ref enabled, sizeof(int));
    }
}
