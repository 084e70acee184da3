using System.Drawing;
using System.Text.Json;
using Photino.NET;

namespace FM2Launcher;

// Hypermode Options (Graphics > Hypermode Options...): one window over hypermode.ini.
internal static class HypermodeWindow
{
    private static PhotinoWindow _open, _main;            // at most one open; the main window is notified of changes

    // The title-bar pill changed: tell the launcher page.
    public static void Changed()
    { try { _main?.SendWebMessage(JsonSerializer.Serialize(new { id = "hyper", data = Hypermode.Summary() },
        new JsonSerializerOptions(JsonSerializerDefaults.Web))); } catch { } }

    public static void Show(PhotinoWindow main)
    {
        main.Invoke(() =>
        {
            // A second Show raises the open window: toggling top-most brings it forward without
            // keeping it on top.
            if (_open != null) { _open.SetMinimized(false); _open.SetTopMost(true).SetTopMost(false); return; }
            _main = main;
            Rectangle area = main.MainMonitor.WorkArea;   // size the window to the screen's work area
            // Capped at 1500x1080 and kept 40 and 60 pixels inside the work area.
            PhotinoWindow w = Web.Create("Hypermode - Forza Motorsport 2 ReGPU", "hyper.html",
                Math.Min(1500, area.Width - 40), Math.Min(1080, area.Height - 60), 700, 520, main);
            new Bridge(w);
            // Returning false lets the close go on; clearing _open lets the next Show open a new
            // window.
            w.RegisterWindowClosingHandler((_, _) => { _open = null; return false; });
            _open = w;
            w.WaitForClose();
        });
    }
}
