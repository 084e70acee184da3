/*
 * Checks the GitHub releases API for the newest release, compares its tag with the installed
 * version, and lays that release's patch zip over the install directory. The expected order is
 * LatestAsync, then IsNewer against InstalledVersion, then DownloadAndApplyAsync.
 * DownloadAndApplyAsync streams the zip to the temp folder, hands it to Apply, and then records
 * the new version in version.txt. CleanUp runs at startup to delete the .old and .new files that
 * Apply and interrupted updates leave behind. One shared HttpClient, created once with a
 * ten-minute timeout, serves every request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace FM2Launcher;

/// <summary>
/// How the launcher itself stays current: it asks GitHub for the newest
/// published release and can replace everything in place without a reinstall.
///
/// Replacing our own running executable is not possible on any platform, so the
/// launcher is renamed aside and the new one moved into its place; the old
/// `.old` file is reaped next startup (CleanUp).
/// </summary>
public static class Updater
{
    public const string Repo = "bradatix/Forza-Motorsport-2-ReGPU";

    /// <summary>
    /// Static initialisation calls InstalledVersion, so the user-agent carries the version found
    /// when the class is first used. An update applied later in the same run does not change it.
    /// </summary>
    static readonly HttpClient Http = MakeClient();

    // The API's base address: FM2_GITHUB_API when set and not empty.
    static readonly string Api = Environment.GetEnvironmentVariable("FM2_GITHUB_API") is { Length: > 0 } api ? api : "https://api.github.com";

    static HttpClient MakeClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // GitHub's API refuses requests without a User-Agent. The Accept header asks for its JSON
        // media type.
        c.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("FM2Launcher", InstalledVersion()));
        c.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
        return c;
    }

    /// <summary>What is running now: the exe's product version, else version.txt.
    /// Never throws, never returns nothing: "0.0.0" just reads as "update me".</summary>
    public static string InstalledVersion()
    {
        try
        {
            // The exe's ProductVersion is preferred. A missing or blank one falls through to
            // version.txt in the install root, which DownloadAndApplyAsync writes after each
            // patch. Any exception yields "0.0.0".
            var fromExe = File.Exists(Paths.Exe)
                ? FileVersionInfo.GetVersionInfo(Paths.Exe).ProductVersion
                : null;
            if (!string.IsNullOrWhiteSpace(fromExe)) return fromExe.Trim();

            var txt = Path.Combine(Paths.Root, "version.txt");
            return File.Exists(txt) ? File.ReadAllText(txt).Trim() : "0.0.0";
        }
        catch { return "0.0.0"; }
    }

    public sealed record Release(string Version, string Name, string Notes,
                                 string Page, string? PatchUrl, long PatchBytes,
                                 DateTime Published);

    /// <summary>The latest published release, or null when there isn't one yet.
    /// Throws on network failure — the caller decides whether that is silent.</summary>
    public static async Task<Release?> LatestAsync()
    {
        using var doc = JsonDocument.Parse(await Http.GetStringAsync(
            $"{Api}/repos/{Repo}/releases/latest"));
        var r = doc.RootElement;

        // GetProperty throws KeyNotFoundException if tag_name, assets, name, body or html_url is
        // absent from the response.
        var tag = r.GetProperty("tag_name").GetString() ?? "";
        string? patch = null;
        long patchBytes = 0;
        // Only assets ending in -patch.zip, in any case, count. There is no break, so when several
        // match, the last one's URL and size win. When none match, PatchUrl stays null and
        // PatchBytes stays 0.
        foreach (var a in r.GetProperty("assets").EnumerateArray())
        {
            var name = a.GetProperty("name").GetString() ?? "";
            if (!name.EndsWith("-patch.zip", StringComparison.OrdinalIgnoreCase)) continue;
            patch = a.GetProperty("browser_download_url").GetString();
            patchBytes = a.GetProperty("size").GetInt64();
        }

        // A leading v is stripped, so "v1.4.0" becomes "1.4.0". The name falls back to the tag and
        // the page falls back to the releases list. A published_at that is missing or not a string
        // gives DateTime.MinValue.
        return new(tag.TrimStart('v', 'V'),
                   r.GetProperty("name").GetString() ?? tag,
                   r.GetProperty("body").GetString() ?? "",
                   r.GetProperty("html_url").GetString() ?? $"https://github.com/{Repo}/releases",
                   patch, patchBytes,
                   r.TryGetProperty("published_at", out var p) && p.ValueKind == JsonValueKind.String
                       ? p.GetDateTime() : DateTime.MinValue);
    }

    /// True only when `latest` is strictly newer. Non-numeric or unknown
    /// versions compare as not-newer, so a parse failure never nags the player.
    public static bool IsNewer(string latest, string installed)
        => Version.TryParse(Normalise(latest), out var a)
           && Version.TryParse(Normalise(installed), out var b)
           && a > b;

    /// <summary>
    /// Version.TryParse needs at least two components, hence the added ".0". Comparison is numeric:
    /// "1.10" against "1.9" is newer, which a string comparison would get wrong.
    /// </summary>
    static string Normalise(string v)
    {
        // "1" -> "1.0", "1.2.3-rc1" -> "1.2.3"
        var core = new string(v.TakeWhile(c => char.IsDigit(c) || c == '.').ToArray());
        return core.Count(c => c == '.') == 0 ? core + ".0" : core;
    }

    /// <summary>Download the release's patch zip and apply it over the install.
    /// Refuses while the game is running, because the files it replaces are the
    /// game's own. <paramref name="progress"/> gets a 0..1 fraction and a label.</summary>
    public static async Task<Applied> DownloadAndApplyAsync(Release release, Action<double, string> progress)
    {
        // Both refusals happen before any network traffic, so nothing is downloaded when they
        // throw.
        if (release.PatchUrl == null)
            throw new InvalidOperationException("This release has no patch zip. Use the installer from the release page.");
        if (Game.Running)
            throw new InvalidOperationException("Close the game first: its files are about to be replaced.");

        // The temp name is fixed per version, and File.Create truncates any earlier partial
        // download of that same version.
        var zip = Path.Combine(Path.GetTempPath(), $"FM2-{release.Version}-patch.zip");
        // ResponseHeadersRead lets the body be read as it arrives rather than buffered whole,
        // which is what lets progress be reported during the download.
        using (var resp = await Http.GetAsync(release.PatchUrl, HttpCompletionOption.ResponseHeadersRead))
        {
            resp.EnsureSuccessStatusCode();
            // Content-Length is preferred, with the asset size as the fallback. If both are 0, no
            // download progress is reported. For example, with total 10485760 and 5242880 bytes
            // done, the report is 0.5 and "Downloading 5.0 of 10.0 MB". Math.Min caps the fraction
            // at 1 if more bytes arrive than announced.
            var total = resp.Content.Headers.ContentLength ?? release.PatchBytes;

            await using var input = await resp.Content.ReadAsStreamAsync();
            await using var output = File.Create(zip);

            var buf = new byte[64 * 1024];
            long done = 0;
            int n;
            while ((n = await input.ReadAsync(buf)) > 0)
            {
                await output.WriteAsync(buf.AsMemory(0, n));
                done += n;
                if (total > 0)
                    progress(Math.Min(1, (double)done / total),
                             $"Downloading {done / 1048576.0:0.0} of {total / 1048576.0:0.0} MB");
            }
        }
        // Leaving the using block has already closed the output file, so Apply can open the zip.
        progress(1, "Installing");

        var applied = Apply(zip);
        // version.txt is written only after Apply returns, so an Apply that throws leaves the old
        // version recorded.
        File.WriteAllText(Path.Combine(Paths.Root, "version.txt"), release.Version);
        return applied;
    }

    public sealed record Applied(int Files, bool LauncherChanged);

    /// <summary>Overlay a zip onto the install. Anything destined for an existing
    /// file is first renamed to `name.old` and then replaced — Windows and Linux
    /// both allow renaming an open file, which is what lets the launcher update
    /// itself while still running.</summary>
    public static Applied Apply(string zipPath, bool deleteZip = true)
    {
        // The trailing separator makes the prefix test match whole directory names, so a sibling
        // folder whose name merely begins with the root's name is not accepted.
        var root = Path.GetFullPath(Paths.Root) + Path.DirectorySeparatorChar;
        // The folder this running copy lives in.
        var app = Path.GetFullPath(AppContext.BaseDirectory);
        int files = 0;
        bool self = false;

        using var z = ZipFile.OpenRead(zipPath);

        // Every target path, validated, before the first byte moves: one bad
        // entry aborts the whole update rather than leaving it half-applied.
        var targets = new List<(ZipArchiveEntry Entry, string Dest)>();
        foreach (var e in z.Entries)
        {
            // Directory entries carry no data; folders are created on demand from the file paths.
            if (e.FullName.EndsWith('/') || e.FullName.EndsWith('\\')) continue;

            var rel = e.FullName.Replace('\\', '/');
            // Any control character rejects the whole patch, and the name is escaped so the
            // message prints readably.
            if (rel.Any(char.IsControl))
                throw new InvalidDataException("The patch has a broken file name (" + Uri.EscapeDataString(rel) + ").");

            // An entry such as "../x.dll" resolves above the root and fails the prefix test. The
            // test ignores case on every platform.
            var dest = Path.GetFullPath(Path.Combine(root, rel));
            if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                // ZipArchive doesn't normalise these, so "../.." must be refused.
                throw new InvalidDataException("The patch writes outside the install (" + rel + ").");

            targets.Add((e, dest));
        }

        foreach (var (entry, dest) in targets)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);

            // Only a file under the launcher's own folder that already existed and was moved aside
            // sets LauncherChanged; a brand-new file there does not.
            var isSelf = dest.StartsWith(app, StringComparison.OrdinalIgnoreCase);

            // A file another process holds open cannot be overwritten, but it can
            // be renamed, so the existing file is moved aside to `.old` first.
            if (File.Exists(dest))
            {
                var old = dest + ".old";
                // A leftover .old from an earlier update is deleted first, because File.Move
                // without overwrite throws when the destination exists.
                if (File.Exists(old))
                    File.Delete(old);
                File.Move(dest, old);
                if (isSelf) self = true;
            }

            // The entry is extracted beside the target as .new and then moved into place, so dest
            // never holds a partly written file.
            var tmp = dest + ".new";
            entry.ExtractToFile(tmp, true);
            File.Move(tmp, dest, true);
            files++;
        }

        // The archive is closed first, since Windows won't delete a file that is still open.
        z.Dispose();
        // A failed delete of the zip is ignored; deleteZip set to false keeps the zip for the
        // caller.
        if (deleteZip) try { File.Delete(zipPath); } catch { }
        return new Applied(files, self);
    }

    /// <summary>reaps the `.old` files a previous self-update left behind. Called
    /// on every start, so by the second launch after an update they are gone — and
    /// a `.old` the running game still holds open is simply left for the next one.</summary>
    public static void CleanUp()
    {
        // The launcher folder and build/tu are searched recursively. The install root is searched
        // at its top level only.
        foreach (var (dir, opt) in new[] {
            (AppContext.BaseDirectory, SearchOption.AllDirectories),     // launcher/*.old
            (Path.Combine(Paths.Root, "build", "tu"), SearchOption.AllDirectories),
            (Paths.Root, SearchOption.TopDirectoryOnly)})
        {
            try
            {
                // Each delete has its own try, so a file still held open is skipped without
                // stopping the rest. The outer try covers a directory that doesn't exist.
                foreach (var f in Directory.EnumerateFiles(dir, "*.old", opt))
                    try { File.Delete(f); } catch { }
                // and `.new` a crash left behind mid-update
                foreach (var f in Directory.EnumerateFiles(dir, "*.new", opt))
                    try { File.Delete(f); } catch { }
            }
            catch { }
        }
    }
}
