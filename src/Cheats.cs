namespace FM2Launcher;

// Per profile, not global: each profile can start the game with credits and
// level topped up or every car unlocked. Kept as cheats.ini in the profile's
// folder; with nothing set, the file is removed.
public sealed class Cheats
{
    public bool InfiniteCredits { get; set; }
    public long GiveCredits { get; set; }
    public bool MaxLevel { get; set; }
    public bool AllCars { get; set; }

    public bool Any => InfiniteCredits || GiveCredits > 0 || MaxLevel || AllCars;

    static string File(string folder) => Path.Combine(Profiles.Root, folder, "cheats.ini");

    /// <summary>
    /// A missing or unreadable file gives every cheat off.
    /// </summary>
    public static Cheats Load(string folder)
    {
        var cheats = new Cheats();
        try
        {
            foreach (string line in System.IO.File.ReadAllLines(File(folder)))
            {
                int at = line.IndexOf('=');
                if (at < 0) continue;
                string key = line[..at].Trim();
                // An unparsable value counts as 0, and unknown keys are ignored. When a key
                // repeats, its last line wins.
                long.TryParse(line[(at + 1)..].Trim(), out long value);
                switch (key)
                {
                    case "infinite_credits": cheats.InfiniteCredits = value != 0; break;
                    case "give_credits": cheats.GiveCredits = value; break;
                    case "max_level": cheats.MaxLevel = value != 0; break;
                    case "arcade_all_cars": cheats.AllCars = value != 0; break;
                }
            }
        }
        catch { }
        return cheats;
    }

    public void Save(string folder)
    {
        // Negative amounts become 0, which doesn't count toward Any.
        GiveCredits = Math.Clamp(GiveCredits, 0, 999999999);
        string file = File(folder);
        if (!Any)
        {
            if (System.IO.File.Exists(file)) System.IO.File.Delete(file);
            return;
        }
        // When anything is set, all four keys are written.
        System.IO.File.WriteAllText(file,
            $"infinite_credits={(InfiniteCredits ? 1 : 0)}\n" +
            $"give_credits={GiveCredits}\n" +
            $"max_level={(MaxLevel ? 1 : 0)}\n" +
            $"arcade_all_cars={(AllCars ? 1 : 0)}\n");
    }
}
