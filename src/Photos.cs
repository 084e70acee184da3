namespace FM2Launcher;

/// <summary>
/// The cockpit photos under one home folder.
///
/// The game keeps them per driver profile, in a photos folder inside a SavedPhotos folder:
///   profiles/&lt;PROFILE&gt;/.../SavedPhotos/photos/&lt;file&gt;
///
/// Web.PhotoUrl gives each photo an address that WebView can reach.
/// </summary>
static class Photos
{
    public static readonly string Root = Path.Combine(Paths.User, "profiles");

    public record Photo(string Id, string Name, string Profile, long Bytes, DateTime Taken, string Url);

    public static List<Photo> List()
    {
        var all = new List<Photo>();
        if (!Directory.Exists(Root)) return all;

        foreach (var dir in Directory.EnumerateDirectories(Root, "photos", SearchOption.AllDirectories))
        {
            // Only a photos folder whose parent is SavedPhotos, in any letter case, counts. Other
            // photos folders under profiles are skipped.
            if (!string.Equals(Path.GetFileName(Path.GetDirectoryName(dir)), "SavedPhotos",
                    StringComparison.OrdinalIgnoreCase))
                continue;

            foreach (var f in new DirectoryInfo(dir).EnumerateFiles())
            {
                var id = Path.GetRelativePath(Root, f.FullName);
                // The id is relative to Root, so its first segment is the profile folder:
                // "P1/x/SavedPhotos/photos/a.png" gives "P1".
                var profile = id.Split(Path.DirectorySeparatorChar)[0];
                all.Add(new Photo(id, f.Name, profile, f.Length, f.LastWriteTime, Web.PhotoUrl(id, f.LastWriteTimeUtc)));
            }
        }
        return all.OrderByDescending(p => p.Taken).ToList();
    }

    public static string PathOf(string id)
    {
        var full = Path.GetFullPath(Path.Combine(Root, id));
        // The trailing separator stops a sibling such as "profiles2" from passing the prefix test.
        // An id that resolves outside Root, or to a missing file, throws.
        if (!full.StartsWith(Path.GetFullPath(Root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(full))
            throw new FileNotFoundException("That photo is gone.");
        return full;
    }

    /// Pictures, or HOME when there isn't one.
    public static string SaveFolder
    {
        get
        {
            var p = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            return Directory.Exists(p) ? p : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
    }

    /// Write a photo out: the given bytes when there are some, else a copy of the original.
    public static void Write(string id, string file, byte[]? png)
    {
        // The path is resolved first even when bytes are given, so a photo that has gone throws
        // before anything is written.
        var source = PathOf(id);
        if (png != null) File.WriteAllBytes(file, png);
        else File.Copy(source, file, overwrite: true);
    }

    public static void Reveal(string? id)
    {
        // Null opens the profiles folder itself, creating it first if it is absent.
        if (id == null) { Platform.OpenFolder(Directory.CreateDirectory(Root).FullName); return; }
        Platform.Reveal(PathOf(id));
    }
}
