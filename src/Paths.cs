/*
 * Resolves the launcher's folders: Root by searching upward from the launcher's own folder, User
 * per platform, and the rest as fixed subpaths of these two.
 */
namespace FM2Launcher;

public static class Paths
{
    public static readonly string Root = FindRoot();
    /// <summary>
    /// FM2_COMPATDATA wins; otherwise FM2_LINUX_HOME/compatdata, otherwise ~/.fm2-linux/compatdata;
    /// empty variables count as unset.
    /// </summary>
    public static readonly string CompatData = Environment.GetEnvironmentVariable("FM2_COMPATDATA") is { Length: > 0 } cd ? cd
        : Path.Combine(Environment.GetEnvironmentVariable("FM2_LINUX_HOME") is { Length: > 0 } home ? home
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fm2-linux"), "compatdata");

    /// <summary>
    /// Prefers fm2.exe directly in Root, otherwise the build/tu copy.
    /// </summary>
    public static string Exe => File.Exists(Path.Combine(Root, "fm2.exe")) ? Path.Combine(Root, "fm2.exe") : Path.Combine(Root, "build", "tu", "fm2.exe");
    public static string GameDir => Path.Combine(Root, "game");
    public static string SettingsFile => Path.Combine(User, "settings.ini");
    /// <summary>
    /// FindUser reads CompatData, so this field must stay declared after it; static initializers
    /// run in text order.
    /// </summary>
    public static readonly string User = FindUser();
    public static string Dlc => Path.Combine(User, "dlc");
    public static string DlcDisabled => Path.Combine(User, "dlc-disabled");
    public static string Update => Path.Combine(User, "update");

    private static string FindUser()
    {
        if (Platform.Linux) return Path.Combine(CompatData, "pfx", "drive_c", "users", "steamuser", "Documents", "fm2");
        string windows = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "fm2");
        string redirected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "fm2");
        // Uses Documents under the user profile only when the known Documents folder has no fm2
        // and that one does.
        return !Directory.Exists(windows) && Directory.Exists(redirected) ? redirected : windows;
    }

    private static string FindRoot()
    {
        // Checks the launcher's own folder first, then each parent, returning the first that holds
        // either exe.
        for (DirectoryInfo? d = new(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "build", "tu", "fm2.exe")) || File.Exists(Path.Combine(d.FullName, "fm2.exe")))
                return Path.TrimEndingDirectorySeparator(d.FullName);
        // With no exe found anywhere, Root falls back to the launcher folder's parent.
        return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
    }
}
