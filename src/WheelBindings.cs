using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace FM2Launcher;

// The wheel/keyboard bindings file (wheel_bindings.ini), edited by the launcher's Bindings window.
// One "<target> = <SDL GUID>/<source>[,<source>...]" line per remapped input; sources are
// a5 axis, a0- reversed, b12 button, h0u hat up, keyboard/k<code>. Missing lines keep the game's default.
public static class WheelBindings
{
    static string File => System.IO.Path.Combine(Paths.User, "wheel_bindings.ini");

    // Every target a line may bind.
    public static readonly string[] Targets =
    [
        "steer", "steerleft", "steerright", "throttle", "brake",
        "a", "b", "x", "y", "lb", "rb", "back", "start", "ls", "rs",
        "up", "down", "left", "right",
        "lookleft", "lookright", "lookup", "lookdown",
    ];

    /// <summary>
    /// Accepts "default/d-" or "&lt;device&gt;/&lt;letter&gt;&lt;digits&gt;" with a non-empty
    /// device. a allows a trailing "-", k needs device "keyboard" and a code from 1 to 255, and h
    /// ends in u, d, l or r, so "G/h0u" parses "0".
    /// </summary>
    static bool Valid(string s) => s == "default/d-" ||
        s.IndexOf('/') is var i && i > 0 && i + 2 <= s.Length && s[i + 1] switch
        {
            'a' => int.TryParse(s[(i + 2)..].TrimEnd('-'), out _),
            'b' => int.TryParse(s[(i + 2)..], out _),
            'k' => s[..i] == "keyboard" && int.TryParse(s[(i + 2)..], out var k) && k is > 0 and < 256,
            'h' => s.Length >= i + 4 && "udlr".Contains(s[^1]) && int.TryParse(s[(i + 2)..^1], out _),
            _ => false,
        };

    // Returns the current lines plus the device names seen, keyed by GUID, for the window.
    public static (Dictionary<string, List<string>> Map, Dictionary<string, string> Names) Load()
    {
        // Every target starts with an empty list, even when the file is missing.
        var map = Targets.ToDictionary(t => t, _ => new List<string>());
        var names = new Dictionary<string, string>();
        if (!System.IO.File.Exists(File)) return (map, names);
        foreach (var raw in System.IO.File.ReadAllLines(File))
        {
            var l = raw.Trim();
            // Device-name lines are read before the comment skip below, since they start with '#'
            // too.
            if (l.StartsWith("# device "))
            {
                var p = l[9..].Split(' ', 2);
                if (p.Length == 2) names[p[0]] = p[1];
            }
            if (l.Length == 0 || l[0] is '#' or ';') continue;
            var eq = l.IndexOf('=');
            if (eq < 0) continue;
            var target = l[..eq].Trim();
            // Unknown targets are dropped and invalid sources filtered out, so the map holds only
            // checked entries.
            if (map.TryGetValue(target, out var sources))
                sources.AddRange(l[(eq + 1)..].Split(',').Select(s => s.Trim()).Where(Valid));
        }
        return (map, names);
    }

    // Rewrite the file keeping its device-name comments for any GUID still bound.
    public static void Save(Dictionary<string, List<string>> map, Dictionary<string, string> names)
    {
        var sb = new StringBuilder();
        sb.Append("# Forza Motorsport 2 wheel bindings: the launcher's Bindings window edits this file.\n");
        sb.Append("# <pad input> = <SDL GUID>/<source>, ... (a5 axis, a0- reversed, b12 button, h0u hat up). Missing: the game's default.\n");
        foreach (var g in map.Values.SelectMany(l => l).Select(s => s[..s.IndexOf('/')]).Distinct())
            if (names.TryGetValue(g, out var n)) sb.Append($"# device {g} {n}\n");
        foreach (var t in Targets)
            if (map.TryGetValue(t, out var s) && s.Count > 0)
                sb.Append($"{t}={string.Join(",", s.Where(Valid))}\n");
        System.IO.Directory.CreateDirectory(Paths.User);
        System.IO.File.WriteAllText(File, sb.ToString());
    }
}
