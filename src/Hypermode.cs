/*
 * Load gives every control its stock default from the Items table, then overlays the file's
 * enabled, preset and ui_ lines. A ui_ value is kept only when its name is a known control and the
 * value is in that control's allowed list. Save checks the values the same way and writes the ui_
 * lines back for Load to read. It then derives the hyper_ lines from them, which Load never reads.
 * Summary and State both reload the file on each call, so they show whatever the last Save wrote.
 */
namespace FM2Launcher;

// Hypermode's settings (hypermode.ini in the user folder, strict key=value). The options window
// writes Enabled, Preset and the Values, plus the hyper_ keys they turn into.
public static class Hypermode
{
    public static string File => Path.Combine(Paths.User, "hypermode.ini");

    // Each control: name, stock default, allowed values.
    private static readonly (string Name, string Default, string[] Values)[] Items =
    [
        ("helpers", "100", ["100", "75", "50", "25"]), ("aniso", "16", ["16", "8", "4", "2", "0"]),
        ("resolve1010", "0", ["0", "1"]), ("resolve_by_size", "0", ["0", "1"]),
        ("freeze", "0", ["0", "1"]), ("freeze_refresh", "3", ["2", "3", "4", "6"]),
        ("cheap_upscale", "0", ["0", "1"]), ("cull_pixels", "-1", ["-1", "0", "64", "128", "256"]),
        ("cull_all", "0", ["0", "1"]), ("cull_passes", "0", ["0", "1"]),
        ("decimate", "0", ["0", "90", "75", "50", "25", "10"]), ("vcache", "0", ["0", "1"]),
        ("shader_opt", "0", ["0", "1"]), ("plain_mul", "0", ["0", "1"]), ("fetchspec", "0", ["0", "1"]),
        ("tailspec", "0", ["0", "1"]), ("swizzle_sel", "0", ["0", "1"]), ("lean_lod", "0", ["0", "1"])];

    public sealed class Settings
    {
        public bool Enabled { get; set; }
        public string Preset { get; set; } = "Custom";
        public Dictionary<string, string> Values { get; set; } = [];   // name -> value, checkboxes as 0/1
    }

    public static Settings Load()                     // every control has its stock default first
    {
        Settings s = new();
        foreach ((string name, string def, _) in Items) s.Values[name] = def;
        if (!System.IO.File.Exists(File)) return s;
        foreach (string line in System.IO.File.ReadAllLines(File))
        {
            int eq = line.IndexOf('=');
            // eq <= 0 skips lines with no '=' or a leading '='; a '#' line is skipped even if it
            // holds an '='.
            if (eq <= 0 || line.StartsWith('#')) continue;
            string key = line[..eq].Trim(), val = line[(eq + 1)..].Trim();
            // Only exactly "1" turns Hypermode on, so "true" or "yes" read as off; preset is taken
            // as written, unfiltered.
            if (key == "enabled") s.Enabled = val == "1";
            else if (key == "preset") s.Preset = val;
            else if (key.StartsWith("ui_") && Items.Any(i => i.Name == key[3..] && i.Values.Contains(val)))
                s.Values[key[3..]] = val;
        }
        return s;
    }

    public static void Save(Settings s)
    {
        // A missing or disallowed value falls back to the stock default, e.g. a stored helpers of
        // "60" is saved as "100".
        Dictionary<string, string> v = Items.ToDictionary(i => i.Name, i => s.Values.TryGetValue(i.Name, out string got)
            && i.Values.Contains(got) ? got : i.Default);
        var text = new System.Text.StringBuilder("# Hypermode (the launcher's Graphics > Hypermode Options window edits this file).\n");
        text.Append($"enabled={(s.Enabled ? 1 : 0)}\n");
        // Keeps only letters and digits, at most 24 of them: "My Preset #2" becomes "MyPreset2".
        text.Append($"preset={new string(s.Preset.Where(char.IsLetterOrDigit).ToArray()[..Math.Min(24, s.Preset.Count(char.IsLetterOrDigit))])}\n");
        // Every control gets a ui_ line, defaults included, so the next Load restores the full
        // set.
        foreach ((string name, _, _) in Items) text.Append($"ui_{name}={v[name]}\n");
        text.Append("hyper=off\n");
        // hyper_ keys appear only when a value differs from stock, so an all-default save has no
        // hyper_ key but hyper=off.
        if (v["helpers"] != "100") text.Append($"hyper_helpers={v["helpers"]}\n");
        if (v["aniso"] != "16") text.Append($"hyper_aniso={v["aniso"]}\n");
        if (v["resolve1010"] == "1") text.Append("hyper_resolve1010=1\n");
        if (v["resolve_by_size"] == "1") text.Append("hyper_resolve_by_size=1\n");
        // freeze_refresh is written only alongside freeze, whose own value is fixed at 120.
        if (v["freeze"] == "1") text.Append($"hyper_freeze=120\nhyper_freeze_refresh={v["freeze_refresh"]}\n");
        if (v["cheap_upscale"] == "1") text.Append("hyper_upscale=1\n");
        if (v["cull_pixels"] != "-1")
        {
            // cull_all and cull_passes have an effect only when cull_pixels is not -1; probe, hyst
            // and pin use fixed values.
            text.Append($"hyper_cull_pixels={v["cull_pixels"]}\nhyper_cull_all={v["cull_all"]}\nhyper_cull_probe=1\nhyper_cull_hyst=200\nhyper_cull_pin=1\n");
            if (v["cull_passes"] == "1") text.Append("hyper_cull_passes=1\n");
        }
        // vcache is honoured only when decimate is non-zero, and is written as 2 rather than 1.
        if (v["decimate"] != "0") { text.Append($"hyper_decimate={v["decimate"]}\n"); if (v["vcache"] == "1") text.Append("hyper_vcache=2\n"); }
        if (v["shader_opt"] == "1") text.Append("hyper_shader_opt=1\n");
        if (v["plain_mul"] == "1") text.Append("hyper_plain_mul=5\n");
        foreach (string name in new[] { "fetchspec", "tailspec", "swizzle_sel", "lean_lod" })
            if (v[name] == "1") text.Append($"hyper_{name}=1\n");
        // Creates the user folder so a save works before the game has made it.
        Directory.CreateDirectory(Paths.User);
        System.IO.File.WriteAllText(File, text.ToString());
    }

    // The title bar's pill: on/off and the preset's name.
    public static object Summary() { Settings s = Load(); return new { enabled = s.Enabled, preset = s.Preset }; }

    // The whole panel: current Values, whether Vulkan is the renderer, whether the game is
    // running, and whether the GPU is integrated.
    public static object State()
    {
        Settings s = Load();
        return new { enabled = s.Enabled, preset = s.Preset, values = s.Values,
            vulkan = GameSettings.Load().Renderer == "vulkan", running = Game.Running,
            integrated = SystemCheck.Get().Integrated };
    }
}
