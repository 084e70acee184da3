namespace FM2Launcher;

// The launcher's start: tidy up after an update, then the main window with its bridge.
public static class Program
{
    [STAThread]
    public static void Main()
    {
        Photino.NET.PhotinoWindow window;
        try
        {
            Updater.CleanUp();
            Platform.DesktopEntry();
            window = Web.Create("FM2 Launcher", "index.html", 1280, 860, 960, 640);
            new Bridge(window) { Controls = new BindingsHost(window) };
        }
        catch (Exception e)
        {
            Platform.Error("FM2 Launcher", e.Message);
            return;
        }
        window.WaitForClose();
    }
}
