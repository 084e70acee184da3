using System.Reflection;
using System.Text.RegularExpressions;

namespace FM2Launcher;

// The game's settings (settings.ini in the user folder, key=value lines). Each property is kept
// under its snake_case name, WheelStrength as wheel_strength; lines this class doesn't know, such
// as online_server, are kept as they are when it saves.
public sealed class GameSettings
{
    public string Profile { get; set; } = "Player";
    public string Renderer { get; set; } = "d3d12";
    public string Resolution { get; set; } = "1920x1080";
    public string Aspect { get; set; } = "auto";
    public int Fps { get; set; } = 60;
    public int Msaa { get; set; }
    public int Smaa { get; set; }
    public int Anisotropy { get; set; } = 16;
    public int RenderScale { get; set; } = 100;
    public string Upscaler { get; set; } = "none";
    public int Sharpening { get; set; }
    public string Language { get; set; } = "EN";
    public string Translation { get; set; } = "";
    public int WheelStrength { get; set; } = 100;
    public int WheelSpring { get; set; } = 50;
    public int WheelRotation { get; set; } = 900;
    public bool WheelReverse { get; set; }

    // Each property by its key, WheelStrength under wheel_strength.
    static readonly Dictionary<string, PropertyInfo> Properties = typeof(GameSettings).GetProperties()
        .ToDictionary(p => Regex.Replace(p.Name, "(?<!^)([A-Z])", "_$1").ToLowerInvariant());

    static List<string> Lines() => File.Exists(Paths.SettingsFile) ? File.ReadAllLines(Paths.SettingsFile).ToList() : [];

    static string KeyOf(string line) => line.IndexOf('=') is var eq and > 0 ? line[..eq].Trim() : "";

    static string ValueOf(string line) => line[(line.IndexOf('=') + 1)..].Trim();

    /// <summary>A missing file, key or unreadable value keeps the default.</summary>
    public static GameSettings Load()
    {
        var s = new GameSettings();
        foreach (string line in Lines())
        {
            if (!Properties.TryGetValue(KeyOf(line), out var p)) continue;
            string v = ValueOf(line);
            if (p.PropertyType == typeof(string)) p.SetValue(s, v);
            else if (p.PropertyType == typeof(bool)) p.SetValue(s, v is "1" or "true");
            else if (int.TryParse(v, out int n)) p.SetValue(s, n);
        }
        return s;
    }

    public void Save()
    {
        var lines = Lines();
        foreach (var (key, p) in Properties)
            Set(lines, key, p.GetValue(this) switch { bool b => b ? "1" : "0", var v => v?.ToString() ?? "" });
        Write(lines);
    }

    /// <summary>A raw key's value, "" when it is absent.</summary>
    public static string Value(string key)
        => Lines().Where(l => KeyOf(l) == key).Select(ValueOf).FirstOrDefault() ?? "";

    public static void SetValue(string key, string value)
    {
        var lines = Lines();
        Set(lines, key, value);
        Write(lines);
    }

    static void Set(List<string> lines, string key, string value)
    {
        int i = lines.FindIndex(l => KeyOf(l) == key);
        if (i >= 0) lines[i] = key + "=" + value;
        else lines.Add(key + "=" + value);
    }

    static void Write(List<string> lines)
    {
        Directory.CreateDirectory(Paths.User);
        File.WriteAllText(Paths.SettingsFile, string.Join("\n", lines) + "\n");
    }
}
