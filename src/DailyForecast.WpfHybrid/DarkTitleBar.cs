/*
 * Asks the desktop window manager to draw a window's title bar dark with fixed caption and text
 * colours, and does nothing before Windows 10 build 17763.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DailyForecast.WpfHybrid;

internal static class DarkTitleBar
{
    private const int DwmwaUseImmersiveDarkMode = 20;
    private const int DwmwaCaptionColor = 35;
    private const int DwmwaTextColor = 36;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int attributeValue, int attributeSize);

    public static void TryApply(Window window)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763))
        {
            return;
        }

        // The handle exists only once the window's source is initialized, which is why callers
        // invoke this from SourceInitialized; return codes are discarded, so an attribute the
        // system rejects just leaves the default look.
        var handle = new WindowInteropHelper(window).Handle;
        int useDarkMode = 1;
        _ = DwmSetWindowAttribute(handle, DwmwaUseImmersiveDarkMode, ref useDarkMode, sizeof(int));

        int captionColor = 0x30201F;
        _ = DwmSetWindowAttribute(handle, DwmwaCaptionColor, ref captionColor, sizeof(int));

        int textColor = 0xFFF6F5;
        _ = DwmSetWindowAttribute(handle, DwmwaTextColor, ref textColor, sizeof(int));
    }
}
