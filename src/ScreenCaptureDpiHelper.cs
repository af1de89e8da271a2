/*
 * Finds the primary display's size in physical pixels by trying three approaches in order,
 * returning at the first that gives a usable size. First it reads width and height from the
 * current display mode in a raw buffer. Next it reads the Forms screen bounds while the thread is
 * briefly per-monitor DPI aware. Last it scales the logical bounds by the monitor's effective DPI
 * over 96. A missing DLL or entry point in any approach drops through to the next one, and the
 * unscaled bounds are the final answer.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FirstInfoView;

/// <summary>
/// Helpers to determine the primary screen size in physical pixels for screen capture.
/// </summary>
internal static class ScreenCaptureDpiHelper
{
    private const int MONITOR_DEFAULTTOPRIMARY = 1;
    private const int MDT_EFFECTIVE_DPI = 0;
    private const int ENUM_CURRENT_SETTINGS = -1;

    /// <summary>
    /// Pixel dimensions from the primary monitor's current display mode (physical pixels).
    /// </summary>
    public static Size GetPrimaryScreenPhysicalSize()
    {
        try
        {
            // The larger of 160 and 200 gives a 200-byte buffer, which covers the width and height
            // fields read at offsets 108 and 112.
            int minSize = Math.Max(DEVMODE_MIN_SIZE, 200);
            IntPtr dm = Marshal.AllocHGlobal(minSize);
            try
            {
                // Clears all 200 bytes, since 200 is a multiple of the 4-byte step.
                for (int i = 0; i < minSize; i += 4)
                    Marshal.WriteInt32(dm, i, 0);
                // Stores the buffer size in the structure's size field at offset 36, which the
                // call reads before it fills the buffer.
                Marshal.WriteInt16(dm, DEVMODE_DM_SIZE_OFFSET, (short)minSize);
                if (EnumDisplaySettingsA(null, ENUM_CURRENT_SETTINGS, dm))
                {
                    int w = Marshal.ReadInt32(dm, DEVMODE_DM_PELS_WIDTH_OFFSET);
                    int h = Marshal.ReadInt32(dm, DEVMODE_DM_PELS_HEIGHT_OFFSET);
                    // A zero or negative dimension falls through to the next approach.
                    if (w > 0 && h > 0)
                        return new Size(w, h);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(dm);
            }
        }
        catch (DllNotFoundException)
        {
        }
        catch (EntryPointNotFoundException)
        {
        }

        try
        {
            // A zero return means the switch failed, so this approach is skipped and nothing needs
            // restoring.
            IntPtr prev = SetThreadDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
            if (prev != IntPtr.Zero)
            {
                try
                {
                    var b = Screen.PrimaryScreen!.Bounds;
                    return new Size(Math.Max(1, b.Width), Math.Max(1, b.Height));
                }
                finally
                {
                    // Restores the earlier context even after the return above, so the rest of the
                    // thread keeps its own DPI behaviour.
                    SetThreadDpiAwarenessContext(prev);
                }
            }
        }
        catch (DllNotFoundException)
        {
        }
        catch (EntryPointNotFoundException)
        {
        }

        var bounds = Screen.PrimaryScreen!.Bounds;
        try
        {
            POINT pt = new() { X = bounds.Left, Y = bounds.Top };
            IntPtr monitor = MonitorFromPoint(pt, MONITOR_DEFAULTTOPRIMARY);
            // A result of zero means success.
            if (monitor != IntPtr.Zero && GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out uint dpiX, out uint dpiY) == 0)
            {
                // At 96 DPI there is no scaling. For example, 1536×864 at 144 DPI has a factor of
                // 1.5 and gives 2304×1296.
                if (dpiX != 96U || dpiY != 96U)
                {
                    int pixW = (int)Math.Round(bounds.Width * (dpiX / 96.0));
                    int pixH = (int)Math.Round(bounds.Height * (dpiY / 96.0));
                    return new Size(Math.Max(1, pixW), Math.Max(1, pixH));
                }
            }
        }
        catch (DllNotFoundException)
        {
        }
        catch (EntryPointNotFoundException)
        {
        }

        // Reached when every approach fails or the monitor is at 96 DPI.
        return bounds.Size;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    private const int DEVMODE_DM_PELS_WIDTH_OFFSET = 108;
    private const int DEVMODE_DM_PELS_HEIGHT_OFFSET = 112;
    private const int DEVMODE_DM_SIZE_OFFSET = 36;
    private const int DEVMODE_MIN_SIZE = 160;

    [DllImport("user32.dll", CharSet = CharSet.Ansi)]
    private static extern bool EnumDisplaySettingsA(string? lpszDeviceName, int iModeNum, IntPtr lpDevMode);

    private static readonly IntPtr DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = new IntPtr(-4);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(POINT pt, uint dwFlags);

    [DllImport("user32.dll")]
    private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr value);

    [DllImport("Shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);
}
