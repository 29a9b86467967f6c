using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace SolvoZo.GUILibrary.Helper
{
    /// <summary>
    /// Extends the window frame's glass over the whole window where desktop composition is on;
    /// elsewhere (and where the system has no composition) the window stays as it is.
    /// </summary>
    public static class GlassHelper
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct Margins
        {
            public int Left, Right, Top, Bottom;
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref Margins margins);

        [DllImport("dwmapi.dll")]
        private static extern int DwmIsCompositionEnabled(out bool enabled);

        public static void AllGlass(Window window)
        {
            IntPtr handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero)
            {
                // No window handle before the window is shown: glass is applied once it exists.
                window.SourceInitialized += (s, e) => AllGlass(window);
                return;
            }
            try
            {
                bool enabled;
                if (DwmIsCompositionEnabled(out enabled) != 0 || !enabled)
                    return;
                HwndSource source = HwndSource.FromHwnd(handle);
                Margins all = new Margins { Left = -1, Right = -1, Top = -1, Bottom = -1 };
                if (DwmExtendFrameIntoClientArea(handle, ref all) == 0)
                {
                    window.Background = Brushes.Transparent;
                    if (source != null && source.CompositionTarget != null)
                        source.CompositionTarget.BackgroundColor = Colors.Transparent;
                }
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }
    }
}
