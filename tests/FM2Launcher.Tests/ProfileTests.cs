/*
 * Tests profile management, folder naming and account ids, cheats, and saved photos. The first
 * test chains many operations on the same profiles, so each step depends on the ones before it. A
 * Listener answers name checks, reporting "Taken" as in use. Backups, restores, exports and merges
 * are checked by reading back the photo and metadata files written under SavedPhotos. The
 * remaining tests check name cleaning, xuid hashing, cheat clamping and photo paths in isolation.
 */
using System.IO.Compression;
using FM2Launcher;
using Xunit;
using static FM2Launcher.Tests.Setup;

namespace FM2Launcher.Tests;

public class ProfileTests
{
    [Fact]
    public void Profiles_are_made_copied_renamed_backed_up_restored_exported_merged_and_deleted()
    {
        Fresh();
        // Any check whose body starts with "Taken" and a newline is answered "taken"; every other
        // name is free.
        using var server = new Listener((path, body) => path == "/players/check" && body.StartsWith("Taken\n") ? "taken" : "free");

        // Surrounding spaces are trimmed and "=" is dropped from the name.
        Assert.Equal("MaxPower", Profiles.Create("  Max=Power  "));
        Assert.Contains("already taken", Assert.Throws<ArgumentException>(() => Profiles.Create("Taken")).Message);
        // A name the server calls taken, and one already used locally, are both refused.
        Assert.Throws<ArgumentException>(() => Profiles.Create("MaxPower"));
        string photo = Write(Path.Combine(Profiles.Root, "MaxPower", "content", "E000", "SavedPhotos", "photos", "p1.jpg"), "jpg");
        Write(Path.Combine(Profiles.Root, "MaxPower", "content", "E000", "SavedPhotos", "metadata", "p1.jpg"), "meta");

        // A duplicate keeps the source's account id.
        Profiles.Duplicate("MaxPower", "Copy");
        Assert.Equal(Profiles.XuidOf("MaxPower"), Profiles.XuidOf("Copy"));
        Profiles.SetActive("Copy");
        // Renaming the active profile updates the saved active profile too.
        Profiles.Rename("Copy", "Second");
        Assert.Equal("Second", GameSettings.Load().Profile);
        Assert.Equal(Profiles.XuidOf("MaxPower"), Profiles.XuidOf("Second"));

        string backup = Profiles.MakeBackup("MaxPower").File;
        // Restoring under a new name creates that profile from the backup.
        Assert.Equal("Back", Profiles.Restore(backup, "Back"));
        Assert.Equal("jpg", File.ReadAllText(Path.Combine(Profiles.Root, "Back", "content", "E000", "SavedPhotos", "photos", "p1.jpg")));
        File.WriteAllText(photo, "changed");
        // Restoring over the original puts the photo back and first saves a "before restore"
        // backup.
        Assert.Equal("MaxPower", Profiles.Restore(backup, null));
        Assert.Equal("jpg", File.ReadAllText(photo));
        Assert.Contains(Profiles.ListBackups(), b => b.File.EndsWith("before restore.zip"));

        string export = Path.Combine(Paths.Root, "out", "export.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(export)!);
        Profiles.Export("MaxPower", export);
        using (var zip = ZipFile.OpenRead(export))
            Assert.Contains(zip.Entries, e => e.FullName.Replace('\\', '/') == "MaxPower/content/E000/SavedPhotos/photos/p1.jpg");

        // One photo is merged from MaxPower into Back.
        Assert.Equal(1, Profiles.MergePhotos("MaxPower", "Back"));
        // A profile made by Create holds only its pinned account until the game writes its save.
        Profiles.Create("Never");
        // A backup of a profile with no save still restores, and the restored copy keeps its
        // account id.
        Assert.Equal("NeverBack", Profiles.Restore(Profiles.MakeBackup("Never").File, "NeverBack"));
        Assert.Equal(Profiles.XuidOf("Never"), Profiles.XuidOf("NeverBack"));
        // Never has no photos to give, but receives MaxPower's one.
        Assert.Equal(0, Profiles.MergePhotos("Never", "MaxPower"));
        Assert.Equal(1, Profiles.MergePhotos("MaxPower", "Never"));
        // Where the file name is already taken, the metadata copy is renamed with the source
        // profile in brackets, here "p1.jpg (MaxPower 2)".
        Assert.Equal("meta", File.ReadAllText(Path.Combine(Profiles.Root, "Back", "content", "E000", "SavedPhotos", "metadata", "p1.jpg (MaxPower 2)")));

        Profiles.SetActive("Back");
        // Deleting makes a backup ending in "deleted.zip", and deleting the active profile makes
        // MaxPower active.
        Assert.EndsWith("deleted.zip", Profiles.Delete("Back").File);
        Assert.False(Directory.Exists(Path.Combine(Profiles.Root, "Back")));
        Assert.Equal("MaxPower", GameSettings.Load().Profile);
    }

    [Fact]
    public void Folder_names_and_accounts()
    {
        Fresh();
        // Characters such as ":" and "?" become "_", a name of only dots is replaced, and leading
        // dots followed by other text are kept.
        Assert.Equal("a_b_c", Profiles.FolderName("a:b?c"));
        Assert.Equal("__", Profiles.FolderName(".."));
        Assert.Equal("...a", Profiles.FolderName("...a"));
        // Without a xuid file the id is E000 followed by 12 hex digits from the name.
        string hashed = Profiles.XuidOf("Someone");
        Assert.Matches("^E000[0-9A-F]{12}$", hashed);
        // A stored id with the wrong length is ignored in favour of the hashed one; a 16-digit one
        // is used and uppercased.
        Write(Path.Combine(Profiles.Root, "Someone", "xuid"), "e0001111222233334444\n");
        Assert.Equal(hashed, Profiles.XuidOf("Someone"));
        Write(Path.Combine(Profiles.Root, "Someone", "xuid"), "e000111122223333\n");
        Assert.Equal("E000111122223333", Profiles.XuidOf("Someone"));
    }

    [Fact]
    public void Cheats_are_saved_clamped_and_cleared()
    {
        Fresh();
        Directory.CreateDirectory(Path.Combine(Profiles.Root, "P"));
        // Credits above the limit are clamped to 999999999 on save.
        new Cheats { GiveCredits = 5_000_000_000, MaxLevel = true }.Save("P");
        var read = Cheats.Load("P");
        Assert.Equal(999999999, read.GiveCredits);
        Assert.True(read.MaxLevel && !read.AllCars && read.Any);

        // Negative credits with nothing else set leave no cheats.ini, so Any is false.
        new Cheats { GiveCredits = -5 }.Save("P");
        Assert.False(File.Exists(Path.Combine(Profiles.Root, "P", "cheats.ini")));
        Assert.False(Cheats.Load("P").Any);
    }

    [Fact]
    public void Photos_are_listed_written_and_kept_inside_the_profiles()
    {
        Fresh();
        Write(Path.Combine(Profiles.Root, "P", "content", "E0", "SavedPhotos", "photos", "a b.jpg"), "jpeg");
        // Only files under SavedPhotos/photos are listed; this one under another folder is not.
        Write(Path.Combine(Profiles.Root, "P", "content", "E0", "Other", "photos", "x.jpg"), "no");

        var photo = Photos.List().Single();
        Assert.Equal("P", photo.Profile);
        // The URL escapes the space as %20 and ends with a ?v= query.
        Assert.StartsWith(Web.Base + "photos/P/content/E0/SavedPhotos/photos/a%20b.jpg?v=", photo.Url);

        string copy = Path.Combine(Paths.Root, "out", "copy.jpg"), png = Path.Combine(Paths.Root, "out", "copy.png");
        Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
        // With no bytes the original photo is copied; with bytes those bytes are written instead.
        Photos.Write(photo.Id, copy, null);
        Photos.Write(photo.Id, png, [1, 2, 3]);
        Assert.Equal("jpeg", File.ReadAllText(copy));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(png));
        // A photo id that climbs out of the profiles folder is not found.
        Assert.Throws<FileNotFoundException>(() => Photos.PathOf(Path.Combine("..", "settings.ini")));
    }
}
