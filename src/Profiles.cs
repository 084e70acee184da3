using System.IO.Compression;
using System.Text;

namespace FM2Launcher;

// The explorer's other half: what's on disk, and the verbs on it.
// "Move/copy between profiles" is merging what one of them has into another
// (photos and metadata).
static class Profiles
{
    /// <summary>
    /// Profile folders live under here, one per profile, named by FolderName.
    /// </summary>
    public static readonly string Root = Path.Combine(Paths.User, "profiles");
    /// <summary>
    /// Backup and "deleted" zips collect here, outside the profile folders, so deleting a profile
    /// never touches them.
    /// </summary>
    public static readonly string Backups = Path.Combine(Paths.User, "backups");

    public record Info(string Name, string Xuid, long Bytes, DateTime? LastPlayed,
                       int Photos, bool Active, Cheats Cheats);

    public record Backup(string File, string Profile, long Bytes, DateTime Made);

    /// <summary>
    /// One entry per folder under Root, sorted case-insensitively. Size and last played come from
    /// the files under "content"; with no files, last played is null.
    /// </summary>
    public static List<Info> List()
    {
        string active = GameSettings.Load().Profile;
        var all = new List<Info>();

        // The profile the launcher has always played may not exist on disk yet.
        Directory.CreateDirectory(Path.Combine(Root, FolderName(active)));

        foreach (var dir in new DirectoryInfo(Root).EnumerateDirectories().OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
        {
            string content = Path.Combine(dir.FullName, "content");
            var files = Directory.Exists(content) ? new DirectoryInfo(content).EnumerateFiles("*", SearchOption.AllDirectories).ToList() : [];
            // Only files directly in a "photos" folder whose parent is "SavedPhotos" count as
            // photos.
            var savedPhotos = files.Where(f => f.Directory?.Name == "photos" && f.Directory.Parent?.Name == "SavedPhotos").ToList();
            all.Add(new Info(
                dir.Name,
                XuidOf(dir.Name),
                files.Sum(f => f.Length),
                files.Count > 0 ? files.Max(f => f.LastWriteTime) : null,
                savedPhotos.Count,
                string.Equals(FolderName(active), dir.Name, StringComparison.OrdinalIgnoreCase),
                Cheats.Load(dir.Name)));
        }
        return all;
    }

    // A profile name has to be a single folder name: the characters a path
    // can't hold become underscores, and so do the dots of a name made of
    // nothing but dots, which would name this folder or the one above.
    public static string FolderName(string name)
    {
        // For example "a:b" becomes "a_b" and ".." becomes "__".
        char[] chars = name.Select(c => "<>:\"/\\|?*".Contains(c) || c < ' ' ? '_' : c).ToArray();
        if (chars.All(c => c == '.'))
            Array.Fill(chars, '_');
        return new string(chars);
    }

    // A name another player already holds on FM2 Live can't be signed in with.
    // Check it before creating, duplicating or renaming, and refuse with a
    // sentence the UI can show plainly.
    static void OnlineNameFree(string name, string xuid)
    {
        // Only a reply of exactly "taken" refuses. Any other reply, or none, lets the name
        // through.
        string? verdict = Friends.Post("/players/check", name + "\n" + xuid);
        if (verdict?.Trim() == "taken")
            throw new ArgumentException(name + " is already taken on FM2 Live by another "
                + "player. Pick another name to play online.");
    }

    // Trimmed, without control characters or '=', at most 15 characters, and
    // not the folder of a profile that already exists.
    static string NewName(string name)
    {
        // The name is trimmed before filtering and cut after it, so "  Max=Power  " becomes
        // "MaxPower". The folder check uses FolderName and the Windows file system, so it ignores
        // case.
        name = new string((name ?? "").Trim().Where(c => !char.IsControl(c) && c != '=').Take(15).ToArray());
        if (name.Length == 0) throw new ArgumentException("Give the profile a name.");
        if (Directory.Exists(Path.Combine(Root, FolderName(name))))
            throw new ArgumentException("A profile called " + name + " already exists.");
        return name;
    }

    static string Dir(string name)
    {
        string dir = Path.Combine(Root, FolderName(name));
        if (!Directory.Exists(dir))
            throw new DirectoryNotFoundException("There is no profile called " + name + ".");
        return dir;
    }

    // The account a profile's zips belong to: the one pinned in its folder,
    // else a stable one hashed from the folder's name.
    public static string XuidOf(string folder)
    {
        string pin = Path.Combine(Root, folder, "xuid");
        try
        {
            string text = File.ReadAllText(pin).Trim();
            // A pin counts only if it is 16 characters starting with 'E'. Anything else falls back
            // to the hash.
            if (text.Length == 16 && text[0] is 'E' or 'e') return text.ToUpperInvariant();
        }
        catch { /* nothing pinned yet: an invented account */ }
        // Hashes the UTF-8 bytes of the folder name, then keeps the low 48 bits under a fixed
        // "E000" top. A low part of 0x123456789ABC gives "E000123456789ABC". The same name always
        // gives the same account.
        ulong hash = 0xcbf29ce484222325;
        foreach (byte b in Encoding.UTF8.GetBytes(folder))
            hash = (hash ^ b) * 0x100000001b3;
        return (0xE000000000000000 | (hash & 0xFFFFFFFFFFFF)).ToString("X16");
    }

    /// <summary>
    /// Existing pins are never overwritten, so an account, once written, stays with the folder.
    /// </summary>
    static void PinXuid(string dir)
    {
        string pin = Path.Combine(dir, "xuid");
        if (!File.Exists(pin))
            File.WriteAllText(pin, XuidOf(Path.GetFileName(dir)) + "\n");
    }

    static void NotRunning()
    {
        if (Game.Running)
            throw new InvalidOperationException("Close the game first: it keeps the profile open.");
    }

    public static void SetActive(string name)
    {
        Dir(name);                      // must exist on disk
        var settings = GameSettings.Load();
        settings.Profile = name;
        settings.Save();
    }

    public static string Create(string name)
    {
        name = NewName(name);
        // The folder doesn't exist yet, so this is always the account hashed from the new name.
        // Nothing is pinned here.
        OnlineNameFree(name, XuidOf(FolderName(name)));
        Directory.CreateDirectory(Path.Combine(Root, FolderName(name)));
        return name;
    }

    public static string Duplicate(string name, string newName)
    {
        NotRunning();
        string from = Dir(name);
        newName = NewName(newName);
        // Pinning first puts the pin file inside the copy, so both folders read the same account.
        PinXuid(from);                  // the copy keeps the original's account
        OnlineNameFree(newName, XuidOf(Path.GetFileName(from)));
        // NewName has already refused an existing target, which CopyDir needs because File.Copy
        // won't overwrite.
        CopyDir(from, Path.Combine(Root, FolderName(newName)));
        return newName;
    }

    public static string Rename(string name, string newName)
    {
        NotRunning();
        string from = Dir(name);
        newName = NewName(newName);
        // The pin is written before the move so that it travels with the folder. Otherwise the new
        // name would hash to a different account.
        PinXuid(from);                  // a new name is not a new account
        OnlineNameFree(newName, XuidOf(Path.GetFileName(from)));
        Directory.Move(from, Path.Combine(Root, FolderName(newName)));
        var settings = GameSettings.Load();
        // Settings are only changed when the renamed profile was the active one.
        if (string.Equals(FolderName(settings.Profile), Path.GetFileName(from), StringComparison.OrdinalIgnoreCase))
        {
            settings.Profile = newName;
            settings.Save();
        }
        return newName;
    }

    public static Backup Delete(string name)
    {
        NotRunning();
        string dir = Dir(name);
        // If the backup fails it throws first, and the folder stays.
        var backup = MakeBackup(name, "deleted");   // a deleted profile is one click from back
        Directory.Delete(dir, true);

        var settings = GameSettings.Load();
        if (string.Equals(FolderName(settings.Profile), Path.GetFileName(dir), StringComparison.OrdinalIgnoreCase))
        {
            var next = new DirectoryInfo(Root).EnumerateDirectories()
                                              .Select(d => d.Name)
                                              .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                                              .FirstOrDefault();
            // The first remaining profile alphabetically. With none left, "Player" is used, and
            // List creates its folder.
            settings.Profile = next ?? "Player";
            settings.Save();
        }
        return backup;
    }

    public static Backup MakeBackup(string name, string? tag = null)
    {
        string dir = Dir(name);
        PinXuid(dir);
        Directory.CreateDirectory(Backups);
        // The stamp has one-second resolution. A second backup of the same profile and tag within
        // that second gets the same name and replaces the first.
        string stamp = DateTime.Now.ToString("yyyy-MM-dd HHmmss");
        string file = Path.Combine(Backups, $"{Path.GetFileName(dir)} {stamp}{(tag == null ? "" : " " + tag)}.zip");
        Zip(dir, file);
        var info = new FileInfo(file);
        return new Backup(info.FullName, Path.GetFileName(dir), info.Length, info.LastWriteTime);
    }

    public static List<Backup> ListBackups()
    {
        if (!Directory.Exists(Backups)) return [];
        return new DirectoryInfo(Backups).EnumerateFiles("*.zip")
                                         .OrderByDescending(f => f.LastWriteTime)
                                         .Select(f => new Backup(f.FullName, ProfileInZip(f.FullName) ?? "?", f.Length, f.LastWriteTime))
                                         .ToList();
    }

    // Restoring with no new name puts the profile back as it was, and keeps the
    // replaced one as a backup too, so no bytes ever die.
    public static string Restore(string zip, string? asName)
    {
        NotRunning();
        string inside = ProfileInZip(zip)
            ?? throw new InvalidDataException("That zip doesn't hold a Forza profile.");
        string name;
        if (string.IsNullOrWhiteSpace(asName))
        {
            name = inside;
            string live = Path.Combine(Root, FolderName(name));
            if (Directory.Exists(live))
            {
                // The live profile is zipped before it is deleted, so a failed backup leaves it in
                // place.
                MakeBackup(name, "before restore");
                Directory.Delete(live, true);
            }
        }
        else name = NewName(asName);

        string into = Path.Combine(Root, FolderName(name));
        Directory.CreateDirectory(into);
        using (var archive = ZipFile.OpenRead(zip))
        {
            string prefix = inside + "/";
            foreach (var entry in archive.Entries)
            {
                string n = entry.FullName.Replace('\\', '/');
                if (!n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || n.EndsWith('/')) continue;
                string to = Path.GetFullPath(Path.Combine(into, n.Substring(prefix.Length)));
                // An entry such as "name/../x" resolves outside the profile folder and is skipped.
                if (!to.StartsWith(Path.GetFullPath(into) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                entry.ExtractToFile(to, true);
            }
        }
        // A zip made without a pinned account still gets one.
        string pin = Path.Combine(into, "xuid");
        // This falls back to the account of the zip's own folder name, so a restore under a new
        // name keeps the old account.
        if (!File.Exists(pin)) File.WriteAllText(pin, XuidOf(inside) + "\n");
        return name;
    }

    // Bring a profile off an Xbox 360 save package: its header has to say it
    // is a Forza Motorsport 2 profile, and it has to hold a ForzaProfile.
    public static string Import360(string package, string? asName)
    {
        NotRunning();
        using (var stfs = new Stfs(package))
        {
            if (stfs.TitleId != 0x4D5307EA || stfs.ContentType != 1)
                throw new InvalidDataException("That isn't a Forza Motorsport 2 save from an Xbox 360.");
            if (!stfs.Files().Any(e => !e.Directory && e.Path == "ForzaProfile"))
                throw new InvalidDataException("That save has no ForzaProfile in it.");

            // The one place the package records which Xbox account the save belongs to.
            var xuid = new byte[8];
            using (var raw = File.OpenRead(package)) { raw.Position = 0x371; raw.ReadExactly(xuid); }
            string real = Convert.ToHexString(xuid);
            // ToHexString gives uppercase, so only 'E' needs checking.
            if (real[0] != 'E') throw new InvalidDataException("The save doesn't say which Xbox profile it belongs to.");

            string name;
            if (!string.IsNullOrWhiteSpace(asName)) name = NewName(asName);
            else
            {
                string basis = string.IsNullOrWhiteSpace(stfs.DisplayName) ? "Xbox 360" : stfs.DisplayName;
                name = basis;
                // NewNameOrSame cleans the name like NewName but doesn't throw, so the loop can
                // probe. The first 12 characters plus " 2" stays within 15.
                for (int n = 2; Directory.Exists(Path.Combine(Root, FolderName(NewNameOrSame(name)))); n++)
                    name = basis[..Math.Min(basis.Length, 12)] + " " + n;
                name = NewName(name);
            }

            string into = Path.Combine(Root, FolderName(name));
            string target = Path.Combine(into, "content", "00000001", "ForzaProfile");
            Directory.CreateDirectory(target);
            try
            {
                stfs.Extract(target);
                // File.Delete ignores a missing file.
                File.Delete(Path.Combine(target, "journal"));   // it was open on a console
                File.WriteAllText(Path.Combine(into, "content", "00000001", "ForzaProfile.title"),
                                  name, new UnicodeEncoding(false, false));
                File.WriteAllText(Path.Combine(into, "xuid"), real + "\n");
            }
            catch
            {
                // Removes the whole new profile, so a failed import leaves no half-made folder
                // behind.
                Directory.Delete(into, true);
                throw;
            }
            return name;
        }
    }

    static string NewNameOrSame(string name) => new string(name.Trim()
        .Where(c => !char.IsControl(c) && c != '=').Take(15).ToArray());

    // A plain zip of the profile, made the same way as a backup.
    public static void Export(string name, string file)
    {
        string dir = Dir(name);
        PinXuid(dir);
        Zip(dir, file);
    }

    // Copies one profile's saved photos (and their metadata) into another, with
    // photo names kept clear of collisions so nothing is overwritten.
    public static int MergePhotos(string from, string into)
    {
        NotRunning();
        // Only the first SavedPhotos found under the source's content is used.
        string fromRoot = Path.Combine(Dir(from), "content");
        if (!Directory.Exists(fromRoot)) return 0;
        string? savedSrc = Directory.GetDirectories(fromRoot, "SavedPhotos", SearchOption.AllDirectories).FirstOrDefault();
        if (savedSrc is null) return 0;
        string intoRoot = Directory.CreateDirectory(Path.Combine(Dir(into), "content")).FullName;

        // The other profile's own SavedPhotos, or a new one under an account
        // folder named like the source's.
        string savedDst = Directory.GetDirectories(intoRoot, "SavedPhotos", SearchOption.AllDirectories).FirstOrDefault()
                          ?? Path.Combine(intoRoot, Path.GetFileName(Path.GetDirectoryName(savedSrc)!), "SavedPhotos");
        if (!Directory.Exists(savedDst))
        {
            Directory.CreateDirectory(savedDst);
            string title = savedSrc + ".title";
            // The .title file is copied only when the destination SavedPhotos is new.
            if (File.Exists(title)) File.Copy(title, savedDst + ".title", true);
        }

        int copied = 0;
        string saved = Path.Combine(savedSrc, "photos");
        if (!Directory.Exists(saved)) return 0;
        foreach (string photo in Directory.GetFiles(saved))
        {
            string name = Path.GetFileName(photo);
            string destName = name;
            for (int n = 2; File.Exists(Path.Combine(savedDst, "photos", destName)); n++)
                destName = $"{name} ({from} {n})";
            Directory.CreateDirectory(Path.Combine(savedDst, "photos"));
            File.Copy(photo, Path.Combine(savedDst, "photos", destName));
            string meta = Path.Combine(savedSrc, "metadata", name);
            if (File.Exists(meta))
            {
                Directory.CreateDirectory(Path.Combine(savedDst, "metadata"));
                // Metadata takes the photo's new name so that the two stay paired.
                File.Copy(meta, Path.Combine(savedDst, "metadata", destName), true);
            }
            copied++;
        }
        return copied;
    }

    static string? ProfileInZip(string zip)
    {
        try
        {
            using var archive = ZipFile.OpenRead(zip);
            // The text before the first '/' of the first entry under "content", or of the
            // "<name>/xuid" entry that every backup and export holds, names the profile.
            // An unreadable zip gives null, and ListBackups shows it as "?".
            string? inside = archive.Entries.Select(e => e.FullName.Replace('\\', '/'))
                                            .FirstOrDefault(n => n.Contains("/content/") || n.Split('/') is [_, "xuid"]);
            return inside is null ? null : inside[..inside.IndexOf('/')];
        }
        catch { return null; }
    }

    static void Zip(string dir, string file)
    {
        // The archive is built under a .tmp name and then moved, so a failed zip never sits under
        // the final name.
        string tmp = file + ".tmp";
        if (File.Exists(tmp)) File.Delete(tmp);
        ZipFile.CreateFromDirectory(dir, tmp, CompressionLevel.Optimal, includeBaseDirectory: true);
        File.Move(tmp, file, true);
    }

    static void CopyDir(string from, string to)
    {
        foreach (string d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, d)));
        // Creates the target even when the source has no subfolders.
        Directory.CreateDirectory(to);
        foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(f, Path.Combine(to, Path.GetRelativePath(from, f)));
    }
}
