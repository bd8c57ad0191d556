using System.Diagnostics;
using System.Runtime.InteropServices;
using Ixtavex.Core;

namespace Ixtavex.Revit;

/// <summary>Keeps a launched Revit's window from being minimized: a minimized Revit stops idling, so queued work would wait.</summary>
public static class MinimizeGuard
{
    const int SW_RESTORE = 9;
    static Timer? watch;

    [DllImport("user32.dll")] static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] static extern bool ShowWindowAsync(nint hwnd, int command);

    public static void Install()
    {
        // Windows only: elsewhere there is no window to keep up.
        if (!OperatingSystem.IsWindows()) return;
        var window = Process.GetCurrentProcess().MainWindowHandle;
        watch = new Timer(_ =>
        {
            try
            {
                if (window == 0) window = Process.GetCurrentProcess().MainWindowHandle;
                if (window != 0 && IsIconic(window)) ShowWindowAsync(window, SW_RESTORE);
            }
            catch (Exception e) { PluginLog.Error("minimize guard failed", e); }
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }
}
