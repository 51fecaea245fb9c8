/*
 * Switches a WPF window's native title bar to dark mode through the Desktop Window Manager.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace CopyMoveTool;

public static class DarkTitleBar
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    private const int DWMWA_USE_IMMERSIVE_DARK_MODE     = 20;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE_OLD = 19;

    public static void Apply(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // Without a native handle there is nothing to set, so calls made before SourceInitialized
        // have no effect.
        if (hwnd == IntPtr.Zero) return;
        int dark = 1;
        // A nonzero HRESULT from attribute 20 triggers one retry with attribute 19; a failure of
        // the retry is ignored.
        if (DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, 4) != 0)
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD, ref dark, 4);
    }
}
