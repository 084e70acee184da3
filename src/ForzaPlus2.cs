namespace FM2Launcher;

/// <summary>
/// Forza Plus 2, a community content mod. Its files live in mods\ForzaPlus2\ while it is on
/// and in mods\_ForzaPlus2\ while it is off. Installing copies the mod's Media and DLC Media
/// over game\Media\ and its mode databases into modes\; the chosen mode's gamedb.slt is then
/// copied to game\Media\DB\, and the mode and Harder AI choice are kept in forzaplus2.ini.
/// </summary>
public static class ForzaPlus2
{
    private const string Name = "ForzaPlus2";

    private static string On => Path.Combine(Paths.User, "mods", Name);     // enabled

    private static string Off => Path.Combine(Paths.User, "mods", "_" + Name);   // retired

    /// <summary>On or off, where it is.</summary>
    private static string Dir => Directory.Exists(On) ? On : Off;

    private static string Settings => Path.Combine(Dir, "forzaplus2.ini");

    /// <summary>Forza Plus 2 is put in: its game database is in game\ on an enabled folder.</summary>
    public static bool Enabled => Directory.Exists(On) && File.Exists(Path.Combine(On, "game", "Media", "DB", "gamedb.slt"));

    public static object State()
    {
        // Installed in either folder. "on" also needs the enabled folder.
        bool installed = File.Exists(Path.Combine(Dir, "game", "Media", "DB", "gamedb.slt"));
        (string mode, bool harderAi) = installed ? ReadSettings() : ("Normal", false);
        return new
        {
            installed,
            on = installed && Directory.Exists(On),
            mode,
            harderAi,
            modes = Modes,
        };
    }

    /// <summary>
    /// The mode databases the mod ships, each in modes\&lt;mode&gt; Mode\.
    /// </summary>
    public static readonly string[] Modes = ["Normal", "Hard", "Sandbox", "Vanilla"];

    /// <summary>
    /// Lays everything down: the source is the unzipped mod folder, and this maps its parts
    /// onto the tree (Main Game Changes\Media\ and DLC Cars and Tracks\Media\ over game\Media\,
    /// Game Mode DBs\ into modes\). An existing mod is removed first.
    /// </summary>
    public static void Install(string source, Action<double, string> progress)
    {
        string media = Path.Combine(source, "Main Game Changes", "Media");
        string dlc = Path.Combine(source, "DLC Cars and Tracks", "Media");
        string dbs = Path.Combine(source, "Game Mode DBs");
        if (!Directory.Exists(media) || !Directory.Exists(dbs))
        {
            throw new InvalidOperationException(
                "That isn't the Forza Plus 2 folder: choose the unzipped folder with " +
                "\"Main Game Changes\" and \"Game Mode DBs\" in it.");
        }
        if (Game.Running)
        {
            throw new InvalidOperationException("Close the game first.");
        }
        // Both folders go, so no stale copy is left in the off folder. A fresh install always
        // lands enabled.
        DeleteTree(On);
        DeleteTree(Off);
        string to = Path.Combine(On, "game", "Media");
        var list = new List<(string, string)>();
        // DLC files are queued before the main media. Files are copied in list order with
        // overwrite, so a main-game file wins over a DLC file of the same path.
        if (Directory.Exists(dlc))
        {
            list.AddRange(Files(dlc, to));
        }
        list.AddRange(Files(media, to));
        list.AddRange(Files(dbs, Path.Combine(On, "modes")));
        long total = list.Sum(f => new FileInfo(f.Item1).Length);
        long done = 0;
        DateTime last = DateTime.MinValue;
        foreach ((string src, string dest) in list)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!); // Directory.CreateDirectory tolerates a dir existing
            File.Copy(src, dest, true);
            // Clears attributes copied from the source, such as read-only, so later overwrites and
            // deletes succeed.
            File.SetAttributes(dest, FileAttributes.Normal);
            done += new FileInfo(src).Length;
            // Reports at most every 100 ms. last starts at MinValue, so the first file always
            // reports.
            if (DateTime.UtcNow - last > TimeSpan.FromMilliseconds(100))
            {
                last = DateTime.UtcNow;
                // A total of 0 reports as complete. >> 20 gives whole MiB, e.g. 157286400 bytes
                // shows as 150.
                progress(total > 0 ? (double)done / total : 1,
                    $"Copying Forza Plus 2: {done >> 20} of {total >> 20} MB");
            }
        }
        // Puts Normal's database into game\Media\DB\. Until then Enabled is false.
        SetMode("Normal", false);
    }

    private static IEnumerable<(string, string)> Files(string from, string to) =>
        Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories)
            .Select(f => (f, Path.Combine(to, Path.GetRelativePath(from, f))));

    /// <summary>Copies the chosen mode's db over the game's and records the choice.</summary>
    public static void SetMode(string mode, bool harderAi)
    {
        if (!Modes.Contains(mode))
        {
            throw new ArgumentException("Unknown mode.");
        }
        if (Game.Running)
        {
            throw new InvalidOperationException("Close the game first: the mode is read when it starts.");
        }
        // An empty segment is skipped by Path.Combine: Hard gives modes\Hard Mode\gamedb.slt, and
        // with Harder AI, modes\Hard Mode\Harder AI\gamedb.slt.
        string src = Path.Combine(Dir, "modes", $"{mode} Mode", harderAi ? "Harder AI" : "", "gamedb.slt");
        if (!File.Exists(src))
        {
            throw new InvalidOperationException($"The mod's {mode} Mode database is missing: install Forza Plus 2 again.");
        }
        string game = Path.Combine(Dir, "game", "Media", "DB", "gamedb.slt");
        // File.Copy cannot overwrite a read-only destination.
        if (File.Exists(game))
        {
            File.SetAttributes(game, FileAttributes.Normal);
        }
        File.Copy(src, game, true);
        File.SetAttributes(game, FileAttributes.Normal);
        // The format ReadSettings parses. It is written only after the copy succeeds.
        File.WriteAllText(Settings, $"mode={mode}\nharder_ai={(harderAi ? 1 : 0)}\n");
    }

    /// <summary>
    /// Puts the mod into effect or takes it off by moving its folder. Refused while the game
    /// runs, and turning it on is refused while Rogue Mode is on.
    /// </summary>
    public static void SetEnabled(bool enabled)
    {
        if (Game.Running)
        {
            throw new InvalidOperationException("Close the game first.");
        }
        if (enabled && CareerMod.Roguelike.IsEnabled)
        {
            throw new InvalidOperationException(
                "Forza Plus 2 isn't compatible with Rogue Mode: turn Rogue Mode off first.");
        }
        // Moves only when the target folder is absent. Already in the wanted state, or with both
        // folders present, nothing moves.
        if (enabled && Directory.Exists(Off) && !Directory.Exists(On))
        {
            Directory.Move(Off, On);
        }
        if (!enabled && Directory.Exists(On) && !Directory.Exists(Off))
        {
            Directory.Move(On, Off);
        }
    }

    /// <summary>Turns the mod off while Rogue Mode is on.</summary>
    public static void OffForRogueMode()
    {
        if (CareerMod.Roguelike.IsEnabled && Directory.Exists(On))
        {
            SetEnabled(false);
        }
    }

    /// <summary>Deletes the whole mod, on or off.</summary>
    public static void Remove()
    {
        if (Game.Running)
        {
            throw new InvalidOperationException("Close the game first.");
        }
        DeleteTree(On);
        DeleteTree(Off);
    }

    private static void DeleteTree(string dir)
    {
        if (!Directory.Exists(dir))
        {
            return;
        }
        foreach (string file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            File.SetAttributes(file, FileAttributes.Normal);  // the pack's entries can carry read-only
        }
        Directory.Delete(dir, true);
    }

    private static (string mode, bool harderAi) ReadSettings()
    {
        string mode = "Normal";
        bool harder = false;
        if (File.Exists(Settings))
        {
            foreach (string line in File.ReadAllLines(Settings))
            {
                // The limit of 2 keeps any further '=' in the value. Keys are compared untrimmed.
                // An unknown mode leaves Normal.
                string[] kv = line.Split('=', 2);
                if (kv.Length == 2)
                {
                    if (kv[0] == "mode" && Modes.Contains(kv[1].Trim()))
                    {
                        mode = kv[1].Trim();
                    }
                    if (kv[0] == "harder_ai")
                    {
                        harder = kv[1].Trim() == "1";
                    }
                }
            }
        }
        return (mode, harder);
    }
}
