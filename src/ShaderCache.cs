namespace FM2Launcher;

/// <summary>The game's compiled shaders and pipelines in its user folder:
/// how much there is, and removing it.</summary>
public static class ShaderCache
{
    /// <summary>The cache folders and files in the user folder.</summary>
    static readonly string[] Dirs = { "shadercache", "shaders", Path.Combine("cache", "vulkan") };
    static readonly string[] Files = { "pipelines.bin", "pipelines.manifest", "static_shaders.bin" };

    /// <param name="Built">the latest time a pipelines.bin was written.</param>
    public sealed record Info(bool Exists, int Shaders, long Bytes, DateTime? Built);

    /// <summary>what is cached, and how much of it.</summary>
    public static Info Get()
    {
        long bytes = 0;
        int shaders = 0;
        DateTime? built = null;
        // Folders are summed recursively. Missing ones add nothing.
        foreach (var dir in Dirs.Select(d => Path.Combine(Paths.User, d)).Where(Directory.Exists))
            foreach (var f in new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories))
            {
                bytes += f.Length;
                // All files count towards bytes, but only these extensions count as shaders.
                if (f.Extension is ".dxbc" or ".ucode" or ".spv") shaders++;
                // pipelines.bin can turn up in several places, and the latest write time wins.
                if (f.Name == "pipelines.bin" && (built == null || f.LastWriteTime > built)) built = f.LastWriteTime;
            }
        foreach (var f in Files.Select(f => new FileInfo(Path.Combine(Paths.User, f))).Where(f => f.Exists))
        {
            bytes += f.Length;
            if (f.Name == "pipelines.bin" && (built == null || f.LastWriteTime > built)) built = f.LastWriteTime;
        }
        // A cache holding only empty files reports Exists as false.
        return new Info(bytes > 0, shaders, bytes, built);
    }

    /// <summary>Removes the cached shaders and pipelines.</summary>
    public static void Delete()
    {
        // The running game holds these files, and deleting under it would fail or corrupt its
        // cache.
        if (Game.Running)
            throw new InvalidOperationException("Close the game first: it is using the shader cache.");
        foreach (var dir in Dirs.Select(d => Path.Combine(Paths.User, d)).Where(Directory.Exists))
            Directory.Delete(dir, true);
        foreach (var f in Files.Select(f => Path.Combine(Paths.User, f)).Where(File.Exists))
            File.Delete(f);
    }
}
