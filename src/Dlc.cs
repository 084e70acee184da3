using System.Text;

namespace FM2Launcher;

/// <summary>Which packages live where, and moving a package between the two,
/// which is enabling and disabling it.</summary>
public static class Dlc
{
    /// <summary>Every package that is not a mod. One without a title is
    /// listed under its id.</summary>
    public static List<Pack> List() => ListAll(mods: false);

    static bool _bundledDone;

    /// <summary>The mod packages, after the bundled ones are installed.</summary>
    public static List<Pack> Mods()
    {
        InstallBundled();
        return ListAll(mods: true);
    }

    /// <summary>Bundled packages the player has removed, one per line.</summary>
    static string Removed => Path.Combine(Paths.User, "mods-removed.txt");

    /// <summary>Installs the packages shipped in the launcher's mods folder.
    /// Each is stamped with its file size, so a changed file is installed
    /// again and a removed one is not put back.</summary>
    static void InstallBundled()
    {
        // The flag is not set while the game runs, so a later call tries again. Otherwise the
        // install runs once per launcher run.
        if (_bundledDone || Game.Running) return; // the game reads its content folder while it runs
        _bundledDone = true;
        string src = Path.Combine(AppContext.BaseDirectory, "mods");
        if (!Directory.Exists(src)) return;
        // a package the player has taken off stays off
        var removed = File.Exists(Removed)
            ? File.ReadAllLines(Removed).Select(l => l.Trim()).ToHashSet() : new();
        foreach (var file in Directory.EnumerateFiles(src))
        {
            string name = Path.GetFileName(file);
            // The removed list holds bundled file names and career mod ids.
            if (removed.Contains(name)) continue;
            // The stamp is the size as decimal text, e.g. 1048576 bytes gives "1048576". A changed
            // file of the same size is not installed again.
            string stamp = new FileInfo(file).Length.ToString();
            bool enabled = File.Exists(Path.Combine(Paths.Dlc, name + ".mod"));
            string stamped = Path.Combine(enabled ? Paths.Dlc : Paths.DlcDisabled, name + ".mod");
            if (File.Exists(stamped) && File.ReadAllText(stamped).Trim() == stamp) continue;
            try
            {
                Directory.CreateDirectory(Paths.DlcDisabled); // where a new one goes, off
                // an update of an enabled package stays enabled
                string dir = File.Exists(stamped) && enabled
                    ? Paths.Dlc : Paths.DlcDisabled;
                Stfs.Install(file, dir, mod: true);
                // The marker is written only after the install succeeds. A failed install leaves
                // none and is tried on the next run.
                File.WriteAllText(Path.Combine(dir, name + ".mod"), stamp);
            }
            catch (Exception) { }
        }
        // career mods are installed through their own installer
        foreach (var mod in CareerMod.All)
            if (!removed.Contains(mod.Id) && CareerMod.Available && !mod.IsInstalled)
                try { mod.Install(); }
                catch (Exception e) { File.AppendAllText(Path.Combine(Paths.User, "random_events_error.txt"), $"install {mod.Id}: {e.Message}\n"); }
    }

    private static List<Pack> ListAll(bool mods)
    {
        var found = new List<Pack>();
        foreach (var (dir, enabled) in new[] { (Paths.Dlc, true), (Paths.DlcDisabled, false) })
        {
            if (!Directory.Exists(dir)) continue;
            foreach (var entry in new DirectoryInfo(dir).EnumerateFileSystemInfos())
            {
                if (entry.Extension is ".title" or ".license" or ".mod") continue; // sidecars, not packages
                // The .mod marker decides which list a package belongs to.
                if (File.Exists(Path.Combine(dir, entry.Name + ".mod")) != mods) continue; // the other shelf
                string title = Path.Combine(dir, entry.Name + ".title");
                string name = File.Exists(title)
                    ? Encoding.Unicode.GetString(File.ReadAllBytes(title)).TrimEnd('\0').Trim()
                    : entry.Name;
                long bytes = entry is FileInfo f ? f.Length
                    : ((DirectoryInfo)entry).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
                found.Add(new Pack(entry.Name, name.Length > 0 ? name : entry.Name, enabled, bytes));
            }
        }
        // Sorted by shown name, ignoring case, in the current culture.
        return found.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Enables or disables a package by id, by moving it and its
    /// sidecars between the enabled and the disabled folder.</summary>
    public static void SetEnabled(string id, bool enabled)
    {
        // The id must be one name, so the combined paths stay inside the two folders.
        if (id.Contains('/') || id.Contains('\\') || id.Contains(".."))
            throw new ArgumentException("Not a package name.");
        if (Game.Running)
            throw new InvalidOperationException("Close the game first: DLC is read while it runs.");

        // at most one of a career mod and its counterpart is switched on
        if (enabled)
        {
            var mod = CareerMod.All.FirstOrDefault(m => m.Id == id);
            // The recursive call passes false, so it never recurses further.
            if (mod != null && mod.Other.IsEnabled) SetEnabled(mod.Other.Id, false);
        }

        var (from, to) = enabled ? (Paths.DlcDisabled, Paths.Dlc) : (Paths.Dlc, Paths.DlcDisabled);
        Directory.CreateDirectory(to);
        foreach (var name in new[] { id, id + ".title", id + ".license", id + ".mod" }) // with its title and any licence
        {
            string src = Path.Combine(from, name), dst = Path.Combine(to, name);
            // Directory.Move throws when the target exists, but files are overwritten.
            if (Directory.Exists(src)) Directory.Move(src, dst);
            else if (File.Exists(src)) File.Move(src, dst, overwrite: true);
        }
    }

    // the magic words of STFS packages.
    private static bool LooksLikePackage(string file)
    {
        try
        {
            using var stream = File.OpenRead(file);
            var head = new byte[4];
            // A file yielding fewer than four bytes is not a package. "CON " ends with a space.
            if (stream.Read(head, 0, 4) != 4) return false;
            return Stfs.IsMagic(Encoding.ASCII.GetString(head));
        }
        catch (IOException) { return false; }
    }

    /// <summary>Installs each package lying loose in the DLC folder in place, as the package of
    /// that name. One that fails to install stays as it was.</summary>
    public static void UnpackLoose()
    {
        if (!Directory.Exists(Paths.Dlc)) return;
        foreach (var file in Directory.GetFiles(Paths.Dlc).Where(LooksLikePackage))
        {
            // The package's folder takes the file's name, so the file moves aside first.
            string aside = Path.Combine(Paths.User, "dlc-unpacking", Path.GetFileName(file));
            Directory.CreateDirectory(Path.GetDirectoryName(aside)!);
            File.Move(file, aside, true);
            try
            {
                Stfs.Install(aside, Paths.Dlc, mod: false);
                File.Delete(aside);
            }
            catch (Exception) { File.Move(aside, file); }
        }
    }

    /// <summary>Installs packages into the game's DLC folder. A file that
    /// cannot be installed is skipped and listed with the reason.</summary>
    public static (int Installed, List<string> Skipped) Add(IEnumerable<string> files, bool mods)
    {
        if (Game.Running)
            throw new InvalidOperationException("Close the game first: DLC is read while it runs.");
        Directory.CreateDirectory(Paths.Dlc);
        int done = 0;
        var skipped = new List<string>();
        // Paths that do not exist are dropped, neither counted nor listed as skipped.
        foreach (var file in files.Where(File.Exists))
        {
            try
            {
                // Added packages always go into the enabled folder.
                Stfs.Install(file, Paths.Dlc, mods);
                done++;
            }
            catch (Exception e) { skipped.Add($"{Path.GetFileName(file)}: {e.Message}"); }
        }
        return (done, skipped);
    }

    /// <summary>Deletes one package from both folders by id. A bundled
    /// package is noted so that it is not put back.</summary>
    public static void Remove(string id)
    {
        if (id.Contains('/') || id.Contains('\\') || id.Contains(".."))
            throw new ArgumentException("Not a package name.");
        if (Game.Running)
            throw new InvalidOperationException("Close the game first: DLC is read while it runs.");
        // from both folders, and sidecars with the package they belong to: a
        // title or licence left behind would name a future import that
        // reuses the id
        foreach (var dir in new[] { Paths.Dlc, Paths.DlcDisabled })
            foreach (var name in new[] { id, id + ".title", id + ".license", id + ".mod" })
            {
                string path = Path.Combine(dir, name);
                if (Directory.Exists(path)) Directory.Delete(path, true);
                else if (File.Exists(path)) File.Delete(path);
            }
        // name it on the list of things not to put back, or opening the
        // game undoes the deletion
        if (File.Exists(Path.Combine(AppContext.BaseDirectory, "mods", id))
            || CareerMod.All.Any(m => m.Id == id))
            File.AppendAllText(Removed, id + Environment.NewLine);
    }

    /// <param name="Enabled">lives in the game's enabled DLC folder.</param>
    public sealed record Pack(string Id, string Name, bool Enabled, long Bytes);
}
