using System.Diagnostics;

namespace FM2Launcher;

// Career mods: extra DLC zips that change the career itself. The game already has the code and
// media, so a mod is just a career file the game loads. The zips come from the launcher's
// career script, run with Python, seeded from the profile name.
public sealed class CareerMod
{
    // The mod's title and the generator mode it passes to the script.
    private readonly string _title, _mode;
    public string Id { get; }
    public static readonly CareerMod RandomEvents = new("RandomEvents", "Random Events", "random"),
        Roguelike = new("Roguelike", "Rogue Mode", "roguelike");
    public static readonly CareerMod[] All = [RandomEvents, Roguelike];
    // The other career mod: each pane greys when the other is on.
    public CareerMod Other => ReferenceEquals(this, RandomEvents) ? Roguelike : RandomEvents;
    private CareerMod(string id, string title, string mode) { Id = id; _title = title; _mode = mode; }

    // The generator script sits in the launcher's career folder.
    private static string Script => Path.Combine(AppContext.BaseDirectory, "career", "random_events.py");
    /// <summary>
    /// On Windows a bundled py\python.exe under Root is preferred, then the py launcher.
    /// </summary>
    private static string Python => Platform.Linux ? "python3"
        : File.Exists(Path.Combine(Paths.Root, "py", "python.exe")) ? Path.Combine(Paths.Root, "py", "python.exe")
        : "py";
    private static string GameDb => Path.Combine(Paths.GameDir, "Media", "DB", "gamedb.slt");
    private static string StringTables => Path.Combine(Paths.GameDir, "Media", "StringTables");
    // A disabled career mod sits in dlc-disabled\, not deleted.
    private string Installed(out bool enabled)
    {
        foreach ((string root, bool on) in new[] { (Paths.Dlc, true), (Paths.DlcDisabled, false) })
        {
            string folder = Path.Combine(root, Id, "Media", "DLCZips");
            // A mod counts as installed only while its _pri_73 zip exists. dlc is checked before
            // dlc-disabled, so the enabled copy wins if both exist.
            if (File.Exists(Path.Combine(folder, Id + "_pri_73.zip"))) { enabled = on; return folder; }
        }
        enabled = false;
        return null;
    }
    public bool IsInstalled => Installed(out _) != null;
    public bool IsEnabled => Installed(out bool on) != null && on;
    // Building needs the game files and the script.
    public static bool Available => File.Exists(Script) && File.Exists(GameDb);

    public void Install()
    {
        if (Game.Running) throw new InvalidOperationException("Close the game first.");
        if (!Available) throw new InvalidOperationException(_title + " needs the game files (game\\Media\\DB) and the launcher's career folder.");
        // A first install goes to dlc-disabled, so a new mod starts switched off; a reinstall
        // rebuilds wherever it already is.
        string zips = Installed(out _) ?? Path.Combine(Paths.DlcDisabled, Id, "Media", "DLCZips");
        Build(zips, 0, Seed(GameSettings.Load().Profile));        // the first set
        // Two levels up from DLCZips is the <Id> folder, so the marker files become
        // <root>\<Id>.title and so on.
        string mod = Path.GetDirectoryName(Path.GetDirectoryName(zips))!;
        // The mod's title, licence and mod marker sit beside its folder.
        File.WriteAllBytes(mod + ".title", System.Text.Encoding.Unicode.GetBytes(_title));
        File.WriteAllText(mod + ".license", "FFFFFFFF\r\n");
        File.WriteAllText(mod + ".mod", "");
    }

    // Rebuilds the set when the profile's race count has reached a new rotation (one per two races).
    public void Rotate()
    {
        string zips = Installed(out bool enabled);
        // Only an installed and enabled mod is rebuilt.
        if (zips == null || !enabled || !Available) return;
        string profile = GameSettings.Load().Profile;
        string ini = Path.Combine(Paths.User, "profiles", profile, "random_events.ini");
        uint races = 0;
        if (File.Exists(ini)) foreach (string l in File.ReadAllLines(ini))
                if (l.StartsWith("races=")) uint.TryParse(l[6..], out races);
        // One set per two races, so 0 or 1 races give set 0, the set Install builds, and 5 races
        // give set 2.
        uint rotation = races / 2;
        string stamp = Path.Combine(zips, Id + "Rotation.txt");
        // A missing or unreadable stamp gives -1, which never equals a uint rotation, so the set
        // is rebuilt.
        int have = File.Exists(stamp) && uint.TryParse(File.ReadAllText(stamp).Trim(), out uint r) ? (int)r : -1;
        if (have == rotation) return;                             // same set as last time
        try { Build(zips, rotation, Seed(profile)); }
        catch (Exception ex)                                      // warn, never block the play press
        { File.WriteAllText(Path.Combine(Paths.User, "random_events_error.txt"), $"set {rotation}: {ex.Message}\n"); }
    }
    private static uint Seed(string profile)
    {
        uint h = 2166136261;
        // FNV-1a over the lowercased name, so names differing only in case share a seed; the
        // result is always 0 to 999999.
        foreach (char c in profile.ToLowerInvariant()) h = (h ^ c) * 16777619;   // FNV-1a
        return h % 1_000_000;
    }
    // A temp dir named after the id.
    private void Build(string zips, uint rotation, uint seed)
    {
        string dir = Path.Combine(Path.GetTempPath(), "fm2-" + Id.ToLowerInvariant());
        if (Directory.Exists(dir)) Directory.Delete(dir, true);   // builds into a temp, then installs
        ProcessStartInfo psi = new(Python) { UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true };
        // -X utf8 forces UTF-8 mode and -I runs Python isolated from environment variables and
        // user site-packages.
        foreach (string a in new[] { "-X", "utf8", "-I", Script, GameDb, StringTables, dir,
            "--rotation", rotation.ToString(), "--seed", seed.ToString(), "--mode", _mode, "--install", zips })
            psi.ArgumentList.Add(a);
        using Process p = Process.Start(psi) ?? throw new InvalidOperationException("Python didn't start.");
        // stdout is drained asynchronously while stderr is read here, so a full pipe can't stall
        // the script.
        Task<string> stdout = p.StandardOutput.ReadToEndAsync();  // read both pipes so neither fills up
        string stderr = p.StandardError.ReadToEnd();
        p.WaitForExit();
        // The error message is the last line of stderr.
        if (p.ExitCode != 0) throw new InvalidOperationException(
            stderr.Trim().Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "the generator failed");
        _ = stdout.Result;
    }

}
