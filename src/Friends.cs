using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace FM2Launcher;

// A per-profile list of friends: other players on this launcher's FM2 Live server, stored in the
// profile's friends.txt (file order is add order). The server, the same one settings names,
// finds players by profile name and tells which of the list are online.
internal static class Friends
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    public static string Server() => Online.Blocked() != null ? "" : Online.Server.TrimEnd('/') is var s
        ? (s.Length > 0 && !s.Contains("://") ? "https://" + s : s) : "";
    public static async Task<bool> Ping()
    { string server = Server(); if (server.Length == 0) return false;
      // Any error, or a root page not starting with "FM2 Live", counts as unreachable.
      try { return (await Http.GetStringAsync(server + "/")).StartsWith("FM2 Live"); } catch { return false; } }
    // One round-trip, POST body in, answer text out (null when the server is off or unreachable).
    public static string Post(string path, string body)
    { string server = Server(); if (server.Length == 0) return null;
      // Blocks the caller; a non-success status gives null, the same as no answer.
      try { HttpResponseMessage r = Http.PostAsync(server + path, new StringContent(body)).GetAwaiter().GetResult();
            return r.IsSuccessStatusCode ? r.Content.ReadAsStringAsync().GetAwaiter().GetResult() : null; }
      catch { return null; } }

    private static string FilePath() => Path.Combine(Profiles.Root, Profiles.FolderName(GameSettings.Load().Profile), "friends.txt");
    // Account id (16 characters) + name, one space apart.
    private static List<(string id, string name)> Read()
    {
        List<(string, string)> list = [];
        try { foreach (string l in File.ReadAllLines(FilePath()))
            if (l.IndexOf(' ') == 16 && l.Length > 17) list.Add((l[..16].ToUpperInvariant(), l[17..].Trim())); }
        catch (IOException) { }
        return list;
    }
    private static void Write(List<(string id, string name)> list)
    { StringBuilder sb = new();
      foreach ((string id, string name) in list) sb.Append(id).Append(' ').Append(name).Append('\n');
      File.WriteAllText(FilePath(), sb.ToString()); }

    // The panel's state: reachability, which rows are online (one round-trip for all of them),
    // and the list online-first.
    public static object State()
    {
        List<(string id, string name)> all = Read();
        // With no friends no request is made, and the empty answer counts as reachable.
        string online = all.Count > 0 ? Post("/players/online", string.Join("\n", all.Select(f => f.id))) : "";
        // Online ids match case-insensitively.
        HashSet<string> running = (online ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new { profile = GameSettings.Load().Profile, configured = Server().Length > 0,
            blocked = Online.Blocked(), reachable = online != null,
            list = all.Select(f => new { name = f.name, online = running.Contains(f.id) })
                      .OrderBy(f => !f.online).ThenBy(f => f.name, StringComparer.OrdinalIgnoreCase) };
    }
    public static void Add(string name)
    {
        name = name.Trim();
        if (name.Length == 0) throw new ArgumentException("Type a profile name.");
        if (Server().Length == 0) throw new InvalidOperationException(Online.Blocked() ?? "Online play is off: switch FM2 Live on in Settings first.");
        // Your own profile can't be a friend.
        if (string.Equals(name, GameSettings.Load().Profile, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("That's you. Type another player's profile name.");
        string answer = Post("/players/find", name) ?? throw new InvalidOperationException("Can't reach the FM2 Live server.");
        // Expected: "player <16-char id> <field> <name>". At most four parts, so the name may hold
        // spaces.
        string[] parts = answer.Trim().Split(' ', 4);
        if (parts.Length < 4 || parts[0] != "player" || parts[1].Length != 16) throw new ArgumentException("No player called " + name + " has been on FM2 Live.");
        List<(string id, string name)> list = Read();
        // Duplicates are found by id, not name.
        if (list.Any(f => f.id == parts[1].ToUpperInvariant())) throw new ArgumentException(parts[3] + " is already your friend.");
        list.Add((parts[1].ToUpperInvariant(), parts[3]));
        Write(list);
    }
    public static void Remove(string name)
    {
        List<(string id, string name)> list = Read();
        // Removes every entry with that name; an unknown name rewrites the list unchanged.
        list.RemoveAll(f => string.Equals(f.name, name, StringComparison.OrdinalIgnoreCase));
        Write(list);
    }
}
