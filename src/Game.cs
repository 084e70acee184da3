using System.Diagnostics;

namespace FM2Launcher;

/// <summary>Starting the game, natively on Windows or through Proton on
/// Linux, after copying any update and DLC files shipped beside it into the
/// game's own folders.</summary>
public static class Game
{
    /// <summary>Whether the game is open: on Windows a process named fm2 at
    /// the game's path, on Linux any process whose program is fm2.exe.</summary>
    public static bool Running => Platform.Linux
        ? RunningUnderWine()
        : Process.GetProcessesByName("fm2").Any(p =>
            {
                // Windows paths are case-insensitive, so the game's path is matched ignoring case.
                try { return string.Equals(p.MainModule?.FileName, Paths.Exe, StringComparison.OrdinalIgnoreCase); }
                catch { return true; } // a process whose path cannot be read counts as the game
            });

    /// <summary>Looks through /proc for another process running fm2.exe.</summary>
    private static bool RunningUnderWine()
    {
        try
        {
            foreach (var dir in Directory.EnumerateDirectories("/proc"))
            {
                // Only numeric entries under /proc are processes. The launcher's own process is
                // skipped.
                if (!int.TryParse(Path.GetFileName(dir), out int pid) || pid == Environment.ProcessId) continue;
                string cmd;
                // A process can exit between the listing and this read, so an unreadable entry is
                // passed over.
                try { cmd = File.ReadAllText(Path.Combine(dir, "cmdline")); } catch { continue; }
                // cmdline holds the arguments separated by NUL, and the first is the program. An
                // empty cmdline gives "", which never matches.
                string argv0 = cmd.Split('\0')[0];
                if (argv0.EndsWith("fm2.exe", StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        catch { }
        // If /proc cannot be listed, the game counts as not running.
        return false;
    }

    /// <summary>The Proton launcher on disk, or null: PROTON when it is set,
    /// otherwise the first one found in a usual Steam library.</summary>
    public static string? Proton()
    {
        string? set = Environment.GetEnvironmentVariable("PROTON");
        // When PROTON is set but names no file, the result is null. There is no fall-back to the
        // search below.
        if (set != null && set.Length > 0) return File.Exists(set) ? set : null;

        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Each library is searched in turn, and within a library the versions are tried in this
        // order, so Experimental is preferred.
        foreach (var prefix in new[] { ".local/share/Steam/steamapps/common", ".steam/steam/steamapps/common",
                                       ".var/app/com.valvesoftware.Steam/data/Steam/steamapps/common" })
            foreach (var ver in new[] { "Proton - Experimental", "Proton 11.0", "Proton 10.0" })
            {
                string p = Path.Combine(home, prefix, ver, "proton");
                if (File.Exists(p)) return p;
            }
        return null;
    }

    /// <summary>The game run through Proton with the launcher's own compat
    /// data folder, its output written into the log.</summary>
    private static ProcessStartInfo LinuxStart(string log)
    {
        string proton = Proton() ?? throw new InvalidOperationException(
            "No Proton found: install Proton Experimental in Steam (Library, search \"Proton Experimental\"), or set PROTON to its proton script.");
        if (!File.Exists(Path.Combine(Paths.GameDir, "default.xex")))
            throw new InvalidOperationException(
                "No game files yet: run ./setup.sh with your disc image and title update first.");

        Directory.CreateDirectory(Paths.CompatData);
        var start = new ProcessStartInfo("sh")
        {
            WorkingDirectory = Paths.Root,
            UseShellExecute = false,
        };
        // The paths go in as the script's $0 to $3 rather than into the script text, so spaces and
        // quotes in them survive. exec makes the started process Proton itself.
        foreach (var a in new[] { "-c", "exec \"$0\" run \"$1\" \"$2\" > \"$3\" 2>&1",
                                  proton, Paths.Exe, Paths.GameDir, log })
            start.ArgumentList.Add(a);

        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // A non-empty value from the caller's environment is kept. Otherwise ~/.steam/steam is
        // used.
        start.Environment["STEAM_COMPAT_CLIENT_INSTALL_PATH"] =
            Environment.GetEnvironmentVariable("STEAM_COMPAT_CLIENT_INSTALL_PATH") is { Length: > 0 } set
                ? set : Path.Combine(home, ".steam", "steam");
        start.Environment["STEAM_COMPAT_DATA_PATH"] = Paths.CompatData;
        // the native d3dcompiler_47 first, keeping any overrides already set
        string? existing = Environment.GetEnvironmentVariable("WINEDLLOVERRIDES");
        // For example, an existing "dxgi=n" becomes "d3dcompiler_47=n;dxgi=n".
        start.Environment["WINEDLLOVERRIDES"] = "d3dcompiler_47=n"
            + (string.IsNullOrEmpty(existing) ? "" : ";" + existing);
        return start;
    }

    public static void Launch(bool coldStart = false)
    {
        if (!File.Exists(Paths.Exe))
            throw new InvalidOperationException($"fm2.exe isn't at {Paths.Exe}.");
        // update and DLC files shipped beside the launcher go into the game's folders
        CopyMissing(Path.Combine(Paths.Root, "update"), Paths.Update);
        // A package the player disabled sits in DlcDisabled, and copying it again into Dlc would
        // switch it back on.
        CopyMissing(Path.Combine(Paths.Root, "dlc"), Paths.Dlc, alsoIn: Paths.DlcDisabled);
        Dlc.UnpackLoose();
        CareerMod.RandomEvents.Rotate();
        ForzaPlus2.OffForRogueMode();

        Directory.CreateDirectory(Path.Combine(Paths.Root, "out"));
        string log = Path.Combine(Paths.Root, "out", "play.log");
        // The launcher has no console to hand the game, so the game's output
        // goes into a file that is read back afterwards.
        var start = Platform.Linux
            ? LinuxStart(log)
            : new ProcessStartInfo("cmd.exe", $"/c \"\"{Paths.Exe}\" > \"{log}\" 2>&1\"")
              { WorkingDirectory = Paths.Root, UseShellExecute = false, CreateNoWindow = true };
        start.Environment["FM2_NO_LAUNCHER"] = "1";
        if (coldStart) start.Environment["FM2_PERF"] = "1";
        var process = Process.Start(start);
        // Null means no new process was started, so there is nothing to watch.
        if (process == null) return;
        process.EnableRaisingEvents = true;
        // This runs on another thread once the game has exited, when its log is complete.
        process.Exited += (_, _) =>
        {
            if (Platform.Linux)
            { // the engine's own log is added to the run's log under Wine
                // A missing fm2.log is a FileNotFoundException, which is an IOException, so it is
                // ignored.
                try { File.AppendAllText(log, File.ReadAllText(Path.Combine(Paths.Root, "fm2.log"))); }
                catch (IOException) { }
            }
            Reports.SendLastLogAsync();
        };
        // Launch blocks for up to 2 seconds on Windows. A game still running by then counts as
        // started. Under Proton the exit says nothing, so there is no check.
        if (!Platform.Linux && process.WaitForExit(2000))
        {
            string text;
            try { text = File.ReadAllText(log).Trim(); } catch (IOException) { text = ""; }
            // anything that is not the engine's own startup line is the OS
            // refusing to run the program at all
            if (!text.Contains("fm2: "))
                throw new InvalidOperationException("The game didn't start."
                    + (text.Length > 0 ? " Windows said: " + text : "")
                    + (text.Contains("Device Guard") || text.Contains("policy")
                        ? " This is Windows blocking an unsigned program, usually Smart App Control (Windows Security > App & browser control)." : ""));
        }
    }

    /// <summary>
    /// Copies every file under from into to with the same relative layout, and never overwrites.
    /// </summary>
    private static void CopyMissing(string from, string to, string? alsoIn = null)
    {
        if (!Directory.Exists(from)) return;
        foreach (var src in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, src));
            // only files not there yet, and nothing of a package that sits
            // under the same top-level name in alsoIn
            string top = Path.GetRelativePath(from, src).Split(Path.DirectorySeparatorChar)[0];
            bool Has(string dir) => File.Exists(Path.Combine(dir, top)) || Directory.Exists(Path.Combine(dir, top));
            // A loose top-level file is skipped when to already has a file or folder of that name.
            if (!File.Exists(target) && !Directory.Exists(target)
                && !(Path.GetRelativePath(from, src) == top && Has(to))
                && !(alsoIn != null && Has(alsoIn)))
            {
                // target always has a parent, since it is a path joined under to.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(src, target);
            }
        }
    }

}
