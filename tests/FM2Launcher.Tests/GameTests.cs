using System.Reflection;
using System.Text.Json;
using FM2Launcher;
using Xunit;
using static FM2Launcher.Tests.Setup;

namespace FM2Launcher.Tests;

public class GameTests
{
    /// <summary>
    /// Web defaults use camelCase names and match property names without regard to case, as the
    /// page does when it sends and reads settings.
    /// </summary>
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    [Fact]
    public void State_shows_saved_settings_and_installed_languages()
    {
        Fresh();
        GameSettings.SetValue("online_server", "http://127.0.0.1:9");
        // Four string tables: the assertions below show that EN and FR count as languages, PL
        // counts as a translation and XX counts as neither.
        foreach (var table in new[] { "EN.zip", "FR.zip", "PL.zip", "XX.zip" })
            Write(Path.Combine(Paths.GameDir, "Media", "StringTables", table), "");

        // "save": the page's settings, by their camelCase names
        JsonSerializer.Deserialize<GameSettings>("""{"profile":"Max","renderer":"vulkan","resolution":"2560x1440","wheelReverse":true,"translation":"PL"}""", Web)!.Save();
        // State is private and static, so it is found by reflection and invoked with no target and
        // no arguments.
        var state = typeof(Bridge).GetMethod("State", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
        // Round-tripping through JSON lets the checks see the same property names the page
        // receives.
        var json = JsonDocument.Parse(JsonSerializer.Serialize(state, Web)).RootElement;

        Assert.Equal("Max", json.GetProperty("settings").GetProperty("profile").GetString());
        Assert.True(json.GetProperty("settings").GetProperty("wheelReverse").GetBoolean());
        Assert.Equal(["EN", "FR"], json.GetProperty("options").GetProperty("languages").EnumerateArray().Select(l => l.GetProperty("code").GetString()));
        Assert.Equal(["PL"], json.GetProperty("options").GetProperty("translations").EnumerateArray().Select(t => t.GetString()));
        // the key the settings page doesn't know survives its save
        Assert.Equal("http://127.0.0.1:9", GameSettings.Value("online_server"));
        // The page's true is written as 1 under a snake_case key in the settings file's key=value
        // lines.
        Assert.Contains("wheel_reverse=1", File.ReadAllLines(Paths.SettingsFile));
        // A missing key reads as an empty string rather than null or an exception.
        Assert.Equal("", GameSettings.Value("no_such_key"));
        Assert.Equal("vulkan", GameSettings.Load().Renderer);
    }

    [Fact]
    public void Launch_runs_the_game_through_proton_after_copying_what_is_missing()
    {
        Fresh();
        Write(Path.Combine(Paths.GameDir, "default.xex"), "xex");
        // The shipped update folder under Root holds its own default.xexp, which must not replace
        // the user's copy, plus extra.bin, which the user lacks.
        Write(Path.Combine(Paths.Root, "update", "default.xexp"), "shipped");
        Write(Path.Combine(Paths.Root, "update", "extra.bin"), "extra");
        Write(Path.Combine(Paths.Update, "default.xexp"), "mine");
        // PackA should be copied in; PackB has a matching folder under DlcDisabled, so it must
        // stay out.
        Write(Path.Combine(Paths.Root, "dlc", "PackA", "a.bin"), "a");
        Write(Path.Combine(Paths.Root, "dlc", "PackB", "b.bin"), "b");
        Directory.CreateDirectory(Path.Combine(Paths.DlcDisabled, "PackB"));
        // A package file sitting directly in the DLC folder; after launch the same path is a
        // folder holding its extracted files.
        Package.Dlc(Path.Combine(Paths.Dlc, "Loose.pkg"), "Loose Car");
        // Starts with the LIVE magic but is far too short to parse; the launch has to leave it in
        // place and carry on.
        Write(Path.Combine(Paths.Dlc, "Broken.pkg"), "LIVE but cut short");
        Write(Path.Combine(Paths.User, "shadercache", "a.spv"), "spv");

        // Launch returns before the game ends, so the state is polled: 5 seconds to start, 20 to
        // exit.
        Game.Launch();
        Until(() => Game.Running, 5);
        // While the game runs, deleting the shader cache is refused.
        Assert.Throws<InvalidOperationException>(ShaderCache.Delete);
        Until(() => !Game.Running, 20);
        string log = Path.Combine(Paths.Root, "out", "play.log");
        // The log can still be filling after the process is gone, so the test waits for the
        // engine's line before reading it.
        Until(() => File.ReadAllText(log).Contains("engine log"), 5);

        Assert.Contains("fm2: starting", File.ReadAllText(log));
        Assert.Contains("fm2: loading DLC Loose.pkg", File.ReadAllText(log));
        // "mine" shows that an update file the user already has is never overwritten by the
        // shipped one.
        Assert.Equal("mine", File.ReadAllText(Path.Combine(Paths.Update, "default.xexp")));
        Assert.True(File.Exists(Path.Combine(Paths.Update, "extra.bin")));
        Assert.True(File.Exists(Path.Combine(Paths.Dlc, "PackA", "a.bin")));
        Assert.False(Directory.Exists(Path.Combine(Paths.Dlc, "PackB")));
        Assert.Equal("car", File.ReadAllText(Path.Combine(Paths.Dlc, "Loose.pkg", "Media", "DLCZips", "car.zip")));
        Assert.True(File.Exists(Path.Combine(Paths.Dlc, "Broken.pkg")));
        // The launch leaves a race count of 1 in the Player profile's random_events.ini.
        Assert.Contains("races=1", File.ReadAllLines(Path.Combine(Profiles.Root, "Player", "random_events.ini")));

        ShaderCache.Delete();
        Assert.False(ShaderCache.Get().Exists);
    }

    [Fact]
    public void Launch_without_proton_or_game_files_is_refused()
    {
        Fresh();
        // After Fresh the install folder has no default.xex, so the launch stops before starting
        // anything and its message names the missing game files.
        Assert.Contains("No game files", Assert.Throws<InvalidOperationException>(() => Game.Launch()).Message);
    }

    [Fact]
    public void Title_update_lands_in_the_update_folder()
    {
        Fresh();
        // Two files, one in a subfolder, both stored with their blocks in order (Scattered false).
        string tu = Package.Write(Path.Combine(Paths.Root, "out", "TU_1"), "LIVE", 0x4D5307EA, 0xB0000, "Title Update",
            [("default.xexp", "patch"u8.ToArray(), false), ("media/x.bin", "x"u8.ToArray(), false)]);
        // Extracts into Paths.Update and recreates media/ as a folder.
        Stfs.InstallTitleUpdate(tu, Paths.Update);
        Assert.Equal("patch", File.ReadAllText(Path.Combine(Paths.Update, "default.xexp")));
        Assert.Equal("x", File.ReadAllText(Path.Combine(Paths.Update, "media", "x.bin")));
    }

    [Fact]
    public void Updater_applies_a_patch_and_refuses_one_that_writes_outside()
    {
        Fresh();
        // An existing file under Base/patch that the update is about to replace.
        Write(Path.Combine(Base, "patch", "notes.txt"), "old");
        string zip = Path.Combine(Directory.CreateDirectory(Path.Combine(Paths.Root, "out")).FullName, "patch.zip");
        using (var z = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(z.CreateEntry("patch/notes.txt").Open())) w.Write("new");
            // An entry with no data still counts, which is why Files is 2.
            z.CreateEntry("patch/more/file.txt");
        }
        var applied = Updater.Apply(zip);
        Assert.Equal(2, applied.Files);
        Assert.Equal("new", File.ReadAllText(Path.Combine(Base, "patch", "notes.txt")));
        // The replaced file is kept beside the new one with .old appended, and the zip is deleted
        // after a successful apply.
        Assert.Equal("old", File.ReadAllText(Path.Combine(Base, "patch", "notes.txt.old")));
        Assert.False(File.Exists(zip));

        using (var z = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
        {
            z.CreateEntry("patch/fine.txt");
            // This entry climbs out of the target folder.
            z.CreateEntry("../outside.txt");
        }
        // The whole archive is refused before any entry is written, which is why fine.txt never
        // appears.
        Assert.Throws<InvalidDataException>(() => Updater.Apply(zip));
        Assert.False(File.Exists(Path.Combine(Base, "patch", "fine.txt")));

        // Versions are compared part by part as numbers: "1.2" beats "1.1.9" despite having fewer
        // parts, "1.0" is not newer than "1.0.0-rc1", and a non-numeric "beta" is never newer.
        Assert.True(Updater.IsNewer("1.2", "1.1.9"));
        Assert.False(Updater.IsNewer("1.0", "1.0.0-rc1"));
        Assert.False(Updater.IsNewer("beta", "0.0.0"));
    }
}
