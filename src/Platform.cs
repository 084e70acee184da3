using System.Diagnostics;
using System.Runtime.InteropServices;

namespace FM2Launcher;

/// Everything the launcher asks the OS for, behind one API.
///
/// Windows stays on the Win32 calls it always made (MessageBoxW, explorer.exe,
/// the shell's URL scheme). Linux uses the tools that are installed:
/// zenity, xdg-open, the clipboard tools.
public static class Platform
{
    /// <summary>
    /// This is resolved on the first call. Where libglib is absent, that call throws, and
    /// DesktopEntry catches it.
    /// </summary>
    [DllImport("libglib-2.0.so.0", EntryPoint = "g_set_prgname")]
    static extern void g_set_prgname(string name);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int MessageBoxW(nint hwnd, string text, string caption, uint type);

    public static bool Linux => OperatingSystem.IsLinux();

    /// The icon a desktop uses for a taskbar that can't see this window's own.
    ///
    /// On GNOME a window takes its taskbar icon from the desktop
    /// entry whose StartupWMClass matches, and otherwise falls back to a generic
    /// cog. GTK names the process's X11 WM_CLASS after g_prgname, not the binary;
    /// PhotinoWindow's own IconFile only sets _NET_WM_ICON, which that shell
    /// ignores. So: set the prgname (which fixes WM_CLASS) and drop an entry
    /// saying which icon that class has. No-op when there's no GTK.
    public static void DesktopEntry()
    {
        try { g_set_prgname("fm2-regpu-launcher"); }
        catch (Exception) { return; }              // libglib isn't there: no desktop entry either

        try
        {
            var apps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                    ".local", "share", "applications");
            var exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "FM2Launcher");
            var entry =
                "[Desktop Entry]\nType=Application\nName=Forza Motorsport 2 ReGPU\n" +
                $"Exec=\"{exe}\"\nIcon={Path.Combine(AppContext.BaseDirectory, "wwwroot", "icon.png")}\n" +
                "StartupWMClass=fm2-regpu-launcher\nCategories=Game;\nTerminal=false\n";
            var file = Path.Combine(apps, "fm2-regpu-launcher.desktop");
            // A change to the exe path or the install folder changes this text, so the entry is
            // rewritten.
            if (File.Exists(file) && File.ReadAllText(file) == entry) return;   // the common case: don't write
            Directory.CreateDirectory(apps);
            File.WriteAllText(file, entry);
        }
        catch (Exception) { }                      // cosmetic: no entry, no icon
    }

    public static void OpenFolder(string path)
    {
        // The path is quoted so explorer.exe reads a path with spaces as one argument.
        if (Linux) Start("xdg-open", path);
        else Process.Start("explorer.exe", "\"" + path + "\"");
    }

    public static void Reveal(string file)         // select the file in its folder
    {
        // xdg-open can't select a file, so on Linux the containing folder is opened instead.
        if (Linux) Start("xdg-open", Path.GetDirectoryName(file)!);
        else Process.Start("explorer.exe", "/select,\"" + file + "\"");
    }

    public static void OpenUrl(string url)
    {
        if (Linux) Start("xdg-open", url);
        else Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    public static void CopyPng(byte[] png)
    {
        if (!Linux) throw new PlatformNotSupportedException("The clipboard isn't available.");
        // A set, non-empty value means a Wayland session, which uses wl-copy. Otherwise xclip is
        // used for X11.
        var wayland = Environment.GetEnvironmentVariable("WAYLAND_DISPLAY") is { Length: > 0 };
        var psi = wayland
            ? new ProcessStartInfo("wl-copy", "--type image/png")
            : new ProcessStartInfo("xclip", "-selection clipboard -t image/png");
        psi.RedirectStandardInput = true;
        psi.UseShellExecute = false;
        Process p;
        try { p = Process.Start(psi)!; }
        catch { throw new InvalidOperationException(wayland ? "Copying needs wl-clipboard (wl-copy)."
                                                            : "Copying needs xclip."); }
        // Disposing the stream closes stdin, which tells the tool the image is complete. The
        // process is not waited for.
        using (var s = p.StandardInput.BaseStream) s.Write(png);
    }

    public static void Error(string title, string text)
    {
        if (!Linux) { MessageBoxW(0, text, title, 0x10); return; }   // MB_ICONERROR
        Console.Error.WriteLine(title + ": " + text);
        // Waiting keeps the call blocked until the dialog is dismissed, as MessageBoxW does.
        try { Start("zenity", "--error", "--title", title, "--text", text)?.WaitForExit(); }
        catch { }                                   // zenity isn't installed: stderr is the record
    }

    static Process? Start(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { UseShellExecute = false };
        // ArgumentList hands each value over as it is, so titles, text and paths need no quoting.
        foreach (var a in args) psi.ArgumentList.Add(a);
        return Process.Start(psi);
    }
}
