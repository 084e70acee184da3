/*
 * Connects the launcher page in a Photino window to the launcher's C# services through JSON web
 * messages. OnMessage parses each incoming message. A message with a "frame" key goes to the
 * controls host; any other message is a command with an id, a cmd name and args, which Run
 * dispatches, and the reply is posted back with the same id, an ok flag and either a result or an
 * error text. Long operations also push "progress" events, which carry no id, while the command is
 * still running. Most commands reply with a fresh State or ProfilesState snapshot so the page can
 * redraw from a single reply, and update.check and update.apply share the release cached in
 * _latest.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Photino.NET;

namespace FM2Launcher;

// The launcher window, on Photino (native WebView window, no browser process). The page talks to C#
// through web messages: commands come in with an id, results and progress pushes go back out.
public sealed class Bridge
{
    /// <summary>
    /// The window this bridge serves: it sends replies, shows the file and folder dialogs, and is
    /// the window that hyper.close and restart close.
    /// </summary>
    readonly PhotinoWindow _window;

    /// <summary>
    /// Optional; when it is null, frame messages are dropped and controls.active does nothing but
    /// still replies.
    /// </summary>
    public BindingsHost? Controls { get; init; }

    /// <summary>
    /// Web defaults write camelCase names and read property names case-insensitively, so the
    /// anonymous reply objects and the settings the page sends both use the page's camelCase keys.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Shared by dlc.add and mods.add; the pattern does not narrow the picker by extension.
    /// </summary>
    static readonly (string, string[])[] AnyFile = [("Xbox 360 content packages", ["*.*"])];
    /// <summary>
    /// Used both to pick a zip for profiles.import and as the filter in the profiles.export save
    /// dialog.
    /// </summary>
    static readonly (string, string[])[] ZipFilter = [("Profile zip", ["*.zip"])];

    // The latest release, found by "update.check". It outlives the page load, so an apply
    // still uses the release found by a check made before a reload in between.
    Updater.Release? _latest;

    public Bridge(PhotinoWindow window)
    {
        _window = window;
        // Registered in the constructor, so every message the page sends from then on reaches
        // OnMessage.
        window.RegisterWebMessageReceivedHandler((object? _, string text) => OnMessage(text));
    }

    /// <summary>
    /// async void, so each command runs on its own and several can be in flight at once; replies
    /// can come back in any order, and the echoed id is what ties each reply to its request.
    /// </summary>
    async void OnMessage(string text)
    {
        JsonNode? message;
        try
        {
            message = JsonNode.Parse(text);
        }
        catch
        {
            // Text that is not valid JSON gets no reply, since no id can be read from it.
            return;
        }

        // Control-frame traffic is forwarded as its "msg" node and gets no reply.
        if (message?["frame"] != null)
        {
            Controls?.OnMessage(message["msg"]);
            return;
        }

        // A missing id becomes 0; a missing cmd becomes "", which Run rejects as unknown, so the
        // page still gets an error reply.
        int id = message?["id"]?.GetValue<int>() ?? 0;
        string cmd = message?["cmd"]?.GetValue<string>() ?? "";
        JsonNode? args = message?["args"];
        try
        {
            object? result = await Run(cmd, args);
            // A null result is serialized as null, which is how commands with nothing to report
            // answer.
            Post(new { id, ok = true, result });
        }
        catch (Exception e)
        {
            // Only the exception message is sent back, so commands throw with text meant for the
            // user.
            Post(new { id, ok = false, error = e.Message });
        }
    }

    void Post(object o) => _window.SendWebMessage(JsonSerializer.Serialize(o, Json));

    void Push(string name, object data) => Post(new { @event = name, data });

    /// <summary>
    /// Has the (fraction, text) shape that ForzaPlus2.Install takes as its progress callback.
    /// </summary>
    void Progress(double p, string text) => Push("progress", new { p, text });

    /// <summary>
    /// The shape of the args node depends on the command: an object with named keys, a bare bool or
    /// a bare string. Required keys are read through Str, and missing ones throw, which becomes an
    /// error reply.
    /// </summary>
    async Task<object?> Run(string cmd, JsonNode? a)
    {
        switch (cmd)
        {
            case "state":
                return State();

            case "save":
                // Here the args node is the settings object itself. The reply is State, which
                // reloads the settings from disk, so the page sees what was actually saved.
                JsonSerializer.Deserialize<GameSettings>(a, Json)!.Save();
                return State();

            case "launch":
                // For launch, the settings are nested under "settings" and saved before the
                // running check, so they are kept even when the launch is refused.
                if (a != null)
                    JsonSerializer.Deserialize<GameSettings>(a["settings"], Json)?.Save();
                if (Game.Running)
                    throw new InvalidOperationException("The game is already running.");
                // Game.Launch runs on the thread pool, so the message handler is not blocked while
                // it runs.
                await Task.Run(() => Game.Launch(false));
                return null;

            case "tu.add":
            {
                // Single selection; a cancelled dialog returns the unchanged state, and only the
                // first file is installed.
                string[] files = await _window.ShowOpenFileAsync("Choose the title update (TU_16L61VA_...)", null, false, [("Title update", ["*"])]);
                if (files == null || files.Length <= 0)
                    return State();
                Stfs.InstallTitleUpdate(files[0], Paths.Update);
                return State();
            }

            case "shaders.delete":
                ShaderCache.Delete();
                return State();

            case "shaders.rebuild":
                // The cache is deleted before the launch, and the reply is sent only after
                // Game.Launch returns.
                ShaderCache.Delete();
                await Task.Run(() => Game.Launch(false));
                return State();

            case "dlc.toggle":
                // Expects an object with "id" and "enabled"; if either is missing, the command
                // fails with an error reply.
                Dlc.SetEnabled(a!["id"]!.GetValue<string>(), a["enabled"]!.GetValue<bool>());
                return State();

            case "dlc.add":
            {
                string[] files = await _window.ShowOpenFileAsync("Choose DLC packages", null, true, AnyFile);
                // A cancelled dialog gives the same reply shape as a real add, so the page reads
                // one shape either way.
                if (files == null || files.Length <= 0)
                    return new { added = 0, failed = Array.Empty<string>(), state = State() };
                // DLC and mods go through the same Dlc.Add; the flag (false here, true for mods)
                // is the only difference.
                var (added, failed) = Dlc.Add(files, false);
                return new { added, failed, state = State() };
            }

            case "mods.add":
            {
                string[] files = await _window.ShowOpenFileAsync("Choose mod packages", null, true, AnyFile);
                if (files == null || files.Length <= 0)
                    return new { added = 0, failed = Array.Empty<string>(), state = State() };
                var (added, failed) = Dlc.Add(files, true);
                return new { added, failed, state = State() };
            }

            case "mods.remove":
                Dlc.Remove(Str(a, "id"));
                return State();

            case "rogue.toggle":
            {
                // The arg is a bare bool. The mod is installed only when turning it on and it is
                // missing. The enabled flag is set either way, and ForzaPlus2.OffForRogueMode runs
                // for both on and off.
                bool on = a!.GetValue<bool>();
                if (on && !CareerMod.Roguelike.IsInstalled)
                    await Task.Run(() => CareerMod.Roguelike.Install());
                Dlc.SetEnabled(CareerMod.Roguelike.Id, on);
                ForzaPlus2.OffForRogueMode();
                return State();
            }

            case "online.ping":
                return await Friends.Ping();

            case "online.toggle":
                Online.SetEnabled(a!.GetValue<bool>());
                return State();

            case "pfp.install":
            {
                string[] folders = await _window.ShowOpenFolderAsync("Choose the unzipped Forza Plus 2 folder (the one with \"Main Game Changes\" in it)", null, false);
                // Unlike most commands, a cancelled dialog replies null here instead of a state.
                if (folders == null || folders.Length <= 0)
                    return null;
                string folder = folders[0];
                // Progress is handed in as the callback, so the install pushes progress events
                // while this reply is still pending.
                await Task.Run(() => ForzaPlus2.Install(folder, Progress));
                return State();
            }

            case "pfp.mode":
                // The mode is required; harderAi defaults to false when absent.
                ForzaPlus2.SetMode(Str(a, "mode"), a?["harderAi"]?.GetValue<bool>() ?? false);
                return State();

            case "pfp.toggle":
                ForzaPlus2.SetEnabled(a!.GetValue<bool>());
                return State();

            case "pfp.remove":
                await Task.Run(() => ForzaPlus2.Remove());
                return State();

            case "controls.active":
                if (Controls != null)
                    Controls.Active = a!.GetValue<bool>();
                return null;

            case "hyper.open":
                HypermodeWindow.Show(_window);
                return null;

            case "hyper.state":
                return Hypermode.State();

            case "hyper.close":
                // Invoke runs Close on the window's own thread.
                _window.Invoke(_window.Close);
                return null;

            case "hyper.save":
                // The page's settings are saved, HypermodeWindow is told they changed, and the
                // reloaded state is returned.
                Hypermode.Save(JsonSerializer.Deserialize<Hypermode.Settings>(a, Json));
                HypermodeWindow.Changed();
                return Hypermode.State();

            case "photos.open":
                PhotosWindow.Show(_window);
                return null;

            case "discord":
                Platform.OpenUrl("https://community.example/invite");
                return null;

            case "open":
            {
                // Maps a folder key to a path. The dlc and music folders are created first so
                // opening them cannot fail; shaders opens the user folder; a null or unknown key
                // throws.
                string folder = a?.GetValue<string>() switch
                {
                    "user" => Paths.User,
                    "dlc" => Directory.CreateDirectory(Paths.Dlc).FullName,
                    "music" => Directory.CreateDirectory(Path.Combine(Paths.User, "music")).FullName,
                    "shaders" => Paths.User,
                    "install" => Paths.Root,
                    "log" => Path.Combine(Paths.Root, "out"),
                    _ => throw new ArgumentException("Unknown folder."),
                };
                Platform.OpenFolder(folder);
                return null;
            }

            case "profiles.list":
                return ProfilesState();

            case "friends.list":
                // Friends.State runs on the thread pool, here and after friends.add and
                // friends.remove.
                return await Task.Run(Friends.State);

            case "friends.add":
            {
                // The name is read before the background work, so a missing name fails without
                // starting Friends.Add.
                string name = Str(a, "name");
                await Task.Run(() => Friends.Add(name));
                return await Task.Run(Friends.State);
            }

            case "friends.remove":
                Friends.Remove(Str(a, "name"));
                return await Task.Run(Friends.State);

            case "profiles.use":
                Profiles.SetActive(Str(a, "name"));
                return ProfilesState();

            case "profiles.create":
                Profiles.Create(Str(a, "name"));
                return ProfilesState();

            case "profiles.duplicate":
                Profiles.Duplicate(Str(a, "name"), Str(a, "newName"));
                return ProfilesState();

            case "profiles.rename":
                Profiles.Rename(Str(a, "name"), Str(a, "newName"));
                return ProfilesState();

            case "profiles.delete":
                // Delete's result carries a File path, which is returned next to the refreshed
                // profile list.
                return new { file = Profiles.Delete(Str(a, "name")).File, profiles = ProfilesState() };

            case "profiles.backup":
                return new { file = Profiles.MakeBackup(Str(a, "name"), null).File, profiles = ProfilesState() };

            case "profiles.restore":
                // asName is optional; the reply names the profile that Restore produced.
                return new { name = Profiles.Restore(Str(a, "file"), a?["asName"]?.GetValue<string>()), profiles = ProfilesState() };

            case "profiles.import":
            {
                string[] files = await _window.ShowOpenFileAsync("Import a profile", null, false, ZipFilter);
                if (files == null || files.Length <= 0)
                    return null;
                // An imported zip goes through the same Restore as a restored backup; a cancelled
                // dialog replies null.
                return new { name = Profiles.Restore(files[0], a?["asName"]?.GetValue<string>()), profiles = ProfilesState() };
            }

            case "profiles.import360":
            {
                string[] files = await _window.ShowOpenFileAsync("Import an Xbox 360 save (ForzaProfile)", null, false, [("Xbox 360 save", ["*"])]);
                if (files == null || files.Length <= 0)
                    return null;
                return new { name = Profiles.Import360(files[0], null), profiles = ProfilesState() };
            }

            case "profiles.export":
            {
                string name = Str(a, "name");
                // The suggested name is the profile's folder name plus ".zip"; a cancelled dialog
                // replies false, and a finished export replies true.
                string target = await _window.ShowSaveFileAsync("Export profile", Profiles.FolderName(name) + ".zip", ZipFilter);
                if (string.IsNullOrEmpty(target))
                    return false;
                Profiles.Export(name, target);
                return true;
            }

            case "profiles.mergePhotos":
                return new { moved = Profiles.MergePhotos(Str(a, "from"), Str(a, "into")), profiles = ProfilesState() };

            case "profiles.cheats":
                // Refused while the game runs, because cheats are only read at game start.
                if (Game.Running)
                    throw new InvalidOperationException("Close the game first: cheats are read when it starts.");
                // The cheats object sits under "cheats" and is saved against the profile's folder
                // name, not its display name.
                JsonSerializer.Deserialize<Cheats>(a!["cheats"], Json)!.Save(Profiles.FolderName(Str(a, "name")));
                return ProfilesState();

            case "profiles.openBackups":
                // The backups folder is created if it does not exist yet, so the open never points
                // at a missing folder.
                Platform.OpenFolder(Directory.CreateDirectory(Profiles.Backups).FullName);
                return null;

            case "photos.list":
                return Photos.List();

            case "photos.copy":
                // The arg is a base64 PNG string; invalid base64 throws, which becomes an error
                // reply.
                Platform.CopyPng(Convert.FromBase64String(a!.GetValue<string>()));
                return null;

            case "photos.saveAs":
            {
                string id = a!.GetValue<string>();
                // Only asks for a target path: the suggestion is the photo's file name with ".jpg"
                // appended, in Photos.SaveFolder. Nothing is written here; the page follows up
                // with photos.write.
                string path = await _window.ShowSaveFileAsync("Save photo", Path.Combine(Photos.SaveFolder, Path.GetFileName(Photos.PathOf(id)) + ".jpg"), [("JPEG image", ["*.jpg"]), ("PNG image", ["*.png"])]);
                return string.IsNullOrEmpty(path) ? null : path;
            }

            case "photos.write":
            {
                // The PNG bytes are optional and are passed as null when absent.
                string? png = a?["png"]?.GetValue<string>();
                Photos.Write(Str(a, "id"), Str(a, "file"), png == null ? null : Convert.FromBase64String(png));
                return null;
            }

            case "photos.reveal":
                Photos.Reveal(a?.GetValue<string>());
                return null;

            case "url":
            {
                string url = a?.GetValue<string>() ?? "";
                // The prefix check ignores case, and anything outside GitHub is rejected before
                // any browser is opened.
                if (!url.StartsWith("https://github.com/", StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("Only GitHub links open from here.");
                Platform.OpenUrl(url);
                return null;
            }

            case "report.state":
            {
                Reports.Options options = Reports.Options.Load();
                // hasLog is true whenever LogPreview returns something.
                return new { options.ShareLogs, options.NoticeShown, options.InstallId, hasLog = Reports.LogPreview() != null };
            }

            case "report.shareLogs":
            {
                Reports.Options options = Reports.Options.Load();
                options.ShareLogs = a!.GetValue<bool>();
                // LastSentLog is reset on every toggle, whether sharing is turned on or off.
                options.LastSentLog = DateTime.UtcNow;
                options.Save();
                return new { options.ShareLogs };
            }

            case "report.noticeShown":
            {
                Reports.Options options = Reports.Options.Load();
                options.NoticeShown = true;
                options.Save();
                return null;
            }

            case "report.preview":
                // Replies with an empty string instead of null when there is no log.
                return Reports.LogPreview() ?? "";

            case "report.send":
            {
                string title = Str(a, "title");
                string description = Str(a, "description");
                // Title and description are required; contact defaults to empty and withLog to
                // false.
                string contact = a?["contact"]?.GetValue<string>() ?? "";
                bool withLog = a?["withLog"]?.GetValue<bool>() ?? false;
                return new { url = await Reports.SendBugAsync(title, description, contact, withLog) };
            }

            case "update.check":
                // _latest is replaced with whatever this check finds.
                _latest = await Updater.LatestAsync();
                return UpdateInfo();

            case "update.apply":
            {
                // Refused on Linux before any download starts.
                if (Platform.Linux)
                    throw new InvalidOperationException("On Linux, download FM2-Linux from the release page and unpack it over this folder.");
                // With no earlier check, the release is fetched now and kept for later
                // update.check replies.
                if (_latest == null)
                    _latest = await Updater.LatestAsync();
                // Progress is pushed under the same "progress" event name that the Progress helper
                // uses.
                Updater.Applied applied = await Updater.DownloadAndApplyAsync(_latest, (p, text) => Push("progress", new { p, text }));
                return new { applied.Files, applied.LauncherChanged, update = UpdateInfo(), state = State() };
            }

            case "restart":
                // Starts a new copy of the running executable, then closes this window.
                Process.Start(Environment.ProcessPath!);
                _window.Invoke(_window.Close);
                return null;

            default:
                // Unknown names throw, so the page always gets a reply, even for a command it
                // mistyped.
                throw new ArgumentException("Unknown command " + cmd + ".");
        }
    }

    /// <summary>
    /// Reads a required string argument; null args or a missing key throws ArgumentException, for
    /// example "Missing name.".
    /// </summary>
    static string Str(JsonNode? a, string key) =>
        a?[key]?.GetValue<string>() ?? throw new ArgumentException("Missing " + key + ".");

    /// <summary>
    /// Includes running so the page can show whether the game is running next to the profile list.
    /// </summary>
    static object ProfilesState() =>
        new { profiles = Profiles.List(), backups = Profiles.ListBackups(), running = Game.Running };

    /// <summary>
    /// Before any check, every release field is null and patchBytes is 0. available is true only
    /// when a release is known and IsNewer ranks its version above the installed one.
    /// </summary>
    object UpdateInfo()
    {
        string installed = Updater.InstalledVersion();
        return new
        {
            installed,
            latest = _latest?.Version,
            name = _latest?.Name,
            notes = _latest?.Notes,
            page = _latest?.Page,
            published = _latest?.Published,
            patchBytes = _latest?.PatchBytes ?? 0L,
            hasPatch = _latest?.PatchUrl != null,
            available = _latest != null && Updater.IsNewer(_latest.Version, installed),
        };
    }

    // One pass over the settings: game folder health, options, shaders, add-ons and online state.
    static object State()
    {
        // Settings are reloaded from disk on every call, so the snapshot reflects what was saved.
        GameSettings settings = GameSettings.Load();
        string stringTables = Path.Combine(Paths.GameDir, "Media", "StringTables");
        // Built fresh on each call by querying every service once, so the page can redraw the
        // whole launcher from this one object.
        return new
        {
            settings,
            version = Updater.InstalledVersion(),
            paths = new { root = Paths.Root, user = Paths.User },
            files = new
            {
                exe = File.Exists(Paths.Exe),
                xex = File.Exists(Path.Combine(Paths.GameDir, "default.xex")),
                update = File.Exists(Path.Combine(Paths.Update, "default.xexp")),
                running = Game.Running,
            },
            system = SystemCheck.Get(),
            wheel = WheelCheck.Get(),
            options = new
            {
                vulkan = Options.VulkanAvailable(),
                resolutions = Options.Resolutions(),
                aspects = Options.Aspects.Select(x => new { value = x.Item1, label = x.Item2 }),
                fps = Options.Fps,
                msaa = Options.Msaa.Select(x => new { value = x.Item1, label = x.Item2 }),
                smaa = Options.Smaa.Select(x => new { value = x.Item1, label = x.Item2 }),
                anisotropy = Options.Anisotropy.Select(x => new { value = x.Item1, label = x.Item2 }),
                renderScale = Options.RenderScale.Select(x => new { value = x.Item1, label = x.Item2 }),
                upscalers = Options.Upscalers.Select(x => new { value = x.Item1, label = x.Item2 }),
                sharpening = Options.Sharpening.Select(x => new { value = x.Item1, label = x.Item2 }),
                languages = Options.InstalledLanguages().Select(l => new { l.Id, l.Code, l.Name }),
                translations = Directory.Exists(stringTables)
                    ? new[] { "PL", "CZ", "HU" }.Where(c => File.Exists(Path.Combine(stringTables, c + ".zip"))).ToArray()
                    : Array.Empty<string>(),
            },
            shaders = ShaderCache.Get(),
            forzaPlus = ForzaPlus2.State(),
            dlc = Dlc.List(),
            mods = Dlc.Mods().Where(p => p.Id != CareerMod.Roguelike.Id),
            rogue = new { available = CareerMod.Available, enabled = CareerMod.Roguelike.IsEnabled },
            online = Online.State(),
            hyper = Hypermode.Summary(),
        };
    }
}
