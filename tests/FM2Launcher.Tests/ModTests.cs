/*
 * Tests the career mods and ForzaPlus2 through their public calls, working in the DLC and mods
 * folders that Fresh leaves empty. The career tests build the game database with GameDb, install
 * the mod, and then inspect the files that installing and rotating leave under Paths.Dlc. The
 * ForzaPlus2 test builds a source tree by hand, installs it, switches modes, and toggles it around
 * a Roguelike zip that blocks it. Finally it removes the mod.
 */
using FM2Launcher;
using Xunit;
using static FM2Launcher.Tests.Setup;

namespace FM2Launcher.Tests;

public class ModTests
{
    [Fact]
    public void Rogue_mode_installs_through_the_generator_and_switches_random_events_off()
    {
        Fresh();
        // Builds the game database under the install before the career mods are installed.
        GameDb();
        CareerMod.RandomEvents.Install();
        Dlc.SetEnabled(CareerMod.RandomEvents.Id, true);
        Assert.True(CareerMod.RandomEvents.IsEnabled);

        // "rogue.toggle" with true
        if (!CareerMod.Roguelike.IsInstalled) CareerMod.Roguelike.Install();
        Dlc.SetEnabled(CareerMod.Roguelike.Id, true);
        // Repeats the steps the "rogue.toggle" action takes; after them, only Roguelike is on.
        ForzaPlus2.OffForRogueMode();

        Assert.True(CareerMod.Roguelike.IsEnabled);
        Assert.False(CareerMod.RandomEvents.IsEnabled);
        string zips = Path.Combine(Paths.Dlc, "Roguelike", "Media", "DLCZips");
        // A fresh Roguelike install starts its rotation file at 0 next to its generated zip.
        Assert.True(File.Exists(Path.Combine(zips, "Roguelike_pri_73.zip")));
        Assert.Equal("0", File.ReadAllText(Path.Combine(zips, "RoguelikeRotation.txt")).Trim());
        Assert.Equal("Rogue Mode", Dlc.Mods().Single(p => p.Enabled).Name);
        // With Rogue Mode on, it is also listed among what blocks online play.
        Assert.Contains("Rogue Mode", Online.Blocked());
    }

    [Fact]
    public void Random_events_move_to_the_next_set_every_two_races()
    {
        Fresh();
        GameDb();
        CareerMod.RandomEvents.Install();
        Dlc.SetEnabled(CareerMod.RandomEvents.Id, true);
        // Five races played so far in the Player profile.
        Write(Path.Combine(Profiles.Root, "Player", "random_events.ini"), "races=5\n");

        CareerMod.RandomEvents.Rotate();   // as Game.Launch does

        string zips = Path.Combine(Paths.Dlc, "RandomEvents", "Media", "DLCZips");
        // The set number is races / 2 with integer division: 5 races give set 2.
        Assert.Equal("2", File.ReadAllText(Path.Combine(zips, "RandomEventsRotation.txt")).Trim());
        using var zip = System.IO.Compression.ZipFile.OpenRead(Path.Combine(zips, "RandomEvents_pri_73.zip"));
        // The generated zip holds a single entry that records the same rotation.
        Assert.Contains("rotation=2", new StreamReader(zip.Entries.Single().Open()).ReadToEnd());
    }

    [Fact]
    public void Forza_plus_2_installs_changes_mode_toggles_and_is_removed()
    {
        Fresh();
        string src = Path.Combine(Paths.Root, "out", "fp2");
        // The source tree has DLC Cars and Tracks, Main Game Changes with its own database, and
        // one database per game mode under Game Mode DBs.
        Write(Path.Combine(src, "DLC Cars and Tracks", "Media", "cars.txt"), "dlc");
        Write(Path.Combine(src, "Main Game Changes", "Media", "cars.txt"), "main");
        Write(Path.Combine(src, "Main Game Changes", "Media", "DB", "gamedb.slt"), "main");
        foreach (var mode in new[] { "Normal Mode", Path.Combine("Hard Mode", "Harder AI") })
            Write(Path.Combine(src, "Game Mode DBs", mode, "gamedb.slt"), mode);
        var steps = new List<double>();

        // The progress callback gets each step's fraction; the test only checks that some were
        // reported.
        ForzaPlus2.Install(src, (p, _) => steps.Add(p));

        string on = Path.Combine(Paths.User, "mods", "ForzaPlus2");
        Assert.True(ForzaPlus2.Enabled);
        Assert.NotEmpty(steps);
        Assert.Equal("main", File.ReadAllText(Path.Combine(on, "game", "Media", "cars.txt")));
        // The main-game files are copied in, then Normal Mode's database replaces the one they
        // brought ("main").
        Assert.Equal("Normal Mode", File.ReadAllText(Path.Combine(on, "game", "Media", "DB", "gamedb.slt")));

        ForzaPlus2.SetMode("Hard", true);
        // Hard with harder AI copies that mode's nested database and records both choices in
        // forzaplus2.ini.
        Assert.Equal(Path.Combine("Hard Mode", "Harder AI"), File.ReadAllText(Path.Combine(on, "game", "Media", "DB", "gamedb.slt")));
        Assert.Equal("mode=Hard\nharder_ai=1\n", File.ReadAllText(Path.Combine(on, "forzaplus2.ini")));
        // A mode with no folder in the source tree is refused.
        Assert.Throws<InvalidOperationException>(() => ForzaPlus2.SetMode("Sandbox", false));

        ForzaPlus2.SetEnabled(false);
        Assert.False(ForzaPlus2.Enabled);
        // An enabled Roguelike zip under the DLC folder blocks turning ForzaPlus2 back on; once
        // the zip is deleted, enabling works.
        Write(Path.Combine(Paths.Dlc, "Roguelike", "Media", "DLCZips", "Roguelike_pri_73.zip"), "");
        Assert.Throws<InvalidOperationException>(() => ForzaPlus2.SetEnabled(true));
        File.Delete(Path.Combine(Paths.Dlc, "Roguelike", "Media", "DLCZips", "Roguelike_pri_73.zip"));
        ForzaPlus2.SetEnabled(true);
        Assert.True(ForzaPlus2.Enabled);

        ForzaPlus2.Remove();
        // After Remove, the mods folder is either gone or empty.
        Assert.False(Directory.Exists(Path.Combine(Paths.User, "mods")) && Directory.EnumerateFileSystemEntries(Path.Combine(Paths.User, "mods")).Any());
    }
}
