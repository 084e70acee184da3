using Photino.NET;

namespace FM2Launcher;

/// The cockpit photos, in their own window. Opening it again brings the one window
/// already there forward instead of stacking up copies.
static class PhotosWindow
{
    static PhotinoWindow? _open;

    // Invoked from the JS bridge thread: the window is made by the main window's thread.
    public static void Show(PhotinoWindow main) => main.Invoke(() =>
    {
        if (_open != null)
        {
            _open.SetMinimized(false);
            // Setting topmost on and then off raises the window without leaving it pinned above
            // others.
            _open.SetTopMost(true).SetTopMost(false);
            return;
        }

        var area = main.MainMonitor.WorkArea;
        var win = Web.Create("Photos - Forza Motorsport 2 ReGPU", "photos.html",
            Math.Min(1400, area.Width - 40), Math.Min(860, area.Height - 60), 800, 500, parent: main);
        new Bridge(win);
        // Clearing _open lets the next Show build a new window. Returning false lets the close go
        // ahead.
        win.RegisterWindowClosingHandler((_, _) => { _open = null; return false; });
        _open = win;
        win.WaitForClose();
    });
}
