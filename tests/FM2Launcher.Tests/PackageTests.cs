/*
 * Tests package handling: DLC and mods added from STFS files built by Package, files that are not
 * packages, and Xbox 360 saves imported as profiles. The DLC test covers a file larger than one
 * hash group and a scattered file, so both block layouts are read back. The mod test resets Dlc's
 * private _bundledDone flag by reflection so that bundled mods under Base/mods are scanned again.
 * The import test builds save packages with varying title, contents and profile to hit each
 * refusal.
 */
using System.Reflection;
using System.Text;
using FM2Launcher;
using Xunit;
using static FM2Launcher.Tests.Setup;

namespace FM2Launcher.Tests;

public class PackageTests
{
    [Fact]
    public void Dlc_added_then_toggled_with_every_file_intact()
    {
        Fresh();
        // 0xB0 blocks plus 123 bytes need 0xB1 = 177 blocks, more than the 0xAA a single hash
        // table covers.
        var big = new byte[0xB0 * 0x1000 + 123];
        var scattered = new byte[3 * 0x1000 + 7];
        // Fixed seeds keep the data the same on every run.
        new Random(1).NextBytes(big);
        new Random(2).NextBytes(scattered);
        string file = Package.Write(Path.Combine(Paths.Root, "out", "CarPack"), "LIVE", 0x4D5307EA, 2, "Car Pack",
            [("Media/big.bin", big, false), ("Media/Sub/scattered.bin", scattered, true)]);

        // Returns the number installed and a message for each file skipped.
        var (added, skipped) = Dlc.Add([file], mods: false);

        Assert.Equal(1, added);
        Assert.Empty(skipped);
        Assert.Equal(big, File.ReadAllBytes(Path.Combine(Paths.Dlc, "CarPack", "Media", "big.bin")));
        Assert.Equal(scattered, File.ReadAllBytes(Path.Combine(Paths.Dlc, "CarPack", "Media", "Sub", "scattered.bin")));
        // The id comes from the file name and the name from the package's display name; the pack
        // starts out enabled.
        Assert.Equal(("CarPack", "Car Pack", true), Dlc.List().Select(p => (p.Id, p.Name, p.Enabled)).Single());
        Assert.Empty(Dlc.Mods());

        Dlc.SetEnabled("CarPack", false);
        Assert.False(Dlc.List().Single().Enabled);
        // Disabling leaves a CarPack.title file under DlcDisabled.
        Assert.True(File.Exists(Path.Combine(Paths.DlcDisabled, "CarPack.title")));
        // An id that climbs out of the folder is refused.
        Assert.Throws<ArgumentException>(() => Dlc.SetEnabled("../CarPack", true));
    }

    [Fact]
    public void A_file_that_is_not_a_package_is_skipped_with_the_reason()
    {
        Fresh();
        string file = Write(Path.Combine(Paths.Root, "out", "notes.txt"), "just text, long enough to hold no magic at all");
        var (added, skipped) = Dlc.Add([file], mods: false);
        Assert.Equal(0, added);
        // The skip message is the file name, a colon, then the reason.
        Assert.Equal("notes.txt: That file isn't an Xbox 360 content package.", skipped.Single());
        Assert.Empty(Dlc.List());
    }

    [Fact]
    public void Mods_added_removed_and_bundled_ones_stay_removed()
    {
        Fresh();
        // Clears the private flag so the bundled mods under Base/mods are picked up on the next
        // listing.
        typeof(Dlc).GetField("_bundledDone", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        Package.Dlc(Path.Combine(Base, "mods", "Bundled.pkg"), "Bundled Mod");
        string mine = Package.Dlc(Path.Combine(Paths.Root, "out", "Mine.pkg"), "My Mod");

        Assert.Equal(1, Dlc.Add([mine], mods: true).Installed);
        // The bundled mod is listed but off; the user's added mod is on. Neither shows among plain
        // DLC.
        Assert.Equal([("Bundled Mod", false), ("My Mod", true)], Dlc.Mods().Select(p => (p.Name, p.Enabled)));
        Assert.Empty(Dlc.List());

        Dlc.Remove("Mine.pkg");
        Dlc.Remove("Bundled.pkg");
        // Even with the flag cleared again, a removed bundled mod does not come back.
        typeof(Dlc).GetField("_bundledDone", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        Assert.Empty(Dlc.Mods());
        Assert.False(Directory.Exists(Path.Combine(Paths.Dlc, "Mine.pkg")));
    }

    [Fact]
    public void Import360_brings_in_a_save_and_refuses_others()
    {
        Fresh();
        // Builds a "CON " save package for the given title and profile id holding one file.
        string Save(string name, uint title, ulong profile, string file) => Package.Write(Path.Combine(Paths.Root, "out", name), "CON ",
            title, 1, "Racer", [(file, "profile data"u8.ToArray(), false)], profile);

        // No target name given, so the package's display name is used.
        string name = Profiles.Import360(Save("good", 0x4D5307EA, 0xE000123456789ABC, "ForzaProfile"), null);

        Assert.Equal("Racer", name);
        string into = Path.Combine(Profiles.Root, "Racer");
        // The save lands under content/00000001 in a folder named after the file, with a .title
        // file holding the name in UTF-16 little-endian, and the profile id is written in
        // uppercase hex.
        Assert.Equal("profile data", File.ReadAllText(Path.Combine(into, "content", "00000001", "ForzaProfile", "ForzaProfile")));
        Assert.Equal("E000123456789ABC", File.ReadAllText(Path.Combine(into, "xuid")).Trim());
        Assert.Equal("Racer", Encoding.Unicode.GetString(File.ReadAllBytes(Path.Combine(into, "content", "00000001", "ForzaProfile.title"))));
        // A clash with an existing profile name gets " 2" appended.
        Assert.Equal("Racer 2", Profiles.Import360(Save("again", 0x4D5307EA, 0xE000123456789ABC, "ForzaProfile"), null));

        // A different title, a package without ForzaProfile, and a zero profile id are each
        // refused.
        Assert.Throws<InvalidDataException>(() => Profiles.Import360(Save("other", 0x41560817, 0xE000123456789ABC, "ForzaProfile"), "A"));
        Assert.Throws<InvalidDataException>(() => Profiles.Import360(Save("empty", 0x4D5307EA, 0xE000123456789ABC, "Other"), "B"));
        Assert.Throws<InvalidDataException>(() => Profiles.Import360(Save("nobody", 0x4D5307EA, 0, "ForzaProfile"), "C"));
        Assert.Equal(["Player", "Racer", "Racer 2"], Profiles.List().Select(p => p.Name));
    }
}
