using System.Runtime.InteropServices;

namespace FM2Launcher;

// The choices the settings page offers: values as GameSettings stores them, with their labels.
public static class Options
{
    public sealed record Language(int Id, string Code, string Name);

    /// <summary>Whether the Vulkan loader is there to load.</summary>
    public static bool VulkanAvailable()
    {
        if (!NativeLibrary.TryLoad(Platform.Linux ? "libvulkan.so.1" : "vulkan-1.dll", out nint h)) return false;
        NativeLibrary.Free(h);
        return true;
    }

    public static string[] Resolutions() => ["1280x720", "1600x900", "1920x1080", "2560x1080", "2560x1440", "3440x1440", "3840x2160"];

    public static readonly (string, string)[] Aspects = [("auto", "Automatic"), ("16:9", "16:9"), ("16:10", "16:10"), ("21:9", "21:9"), ("4:3", "4:3")];
    public static readonly int[] Fps = [30, 60, 120, 144];
    public static readonly (int, string)[] Msaa = [(0, "Off"), (2, "2x"), (4, "4x"), (8, "8x")];
    public static readonly (int, string)[] Smaa = [(0, "Off"), (1, "On")];
    public static readonly (int, string)[] Anisotropy = [(0, "Off"), (2, "2x"), (4, "4x"), (8, "8x"), (16, "16x")];
    public static readonly (int, string)[] RenderScale = [(50, "50%"), (75, "75%"), (100, "100%"), (150, "150%"), (200, "200%")];
    public static readonly (string, string)[] Upscalers = [("none", "None"), ("bilinear", "Bilinear"), ("fsr", "FSR 1")];
    public static readonly (int, string)[] Sharpening = [(0, "Off"), (25, "Low"), (50, "Medium"), (100, "High")];

    // The game's languages by their Xbox 360 language number.
    static readonly Language[] Languages =
    [
        new(1, "EN", "English"), new(2, "JA", "Japanese"), new(3, "DE", "German"), new(4, "FR", "French"),
        new(5, "ES", "Spanish"), new(6, "IT", "Italian"), new(7, "KO", "Korean"), new(8, "ZH", "Chinese"),
    ];

    /// <summary>A language is installed when its string table, game/Media/StringTables/&lt;Code&gt;.zip
    /// (the same naming as the PL, CZ and HU translations), is present.</summary>
    public static IEnumerable<Language> InstalledLanguages()
    {
        string tables = Path.Combine(Paths.GameDir, "Media", "StringTables");
        return Languages.Where(l => File.Exists(Path.Combine(tables, l.Code + ".zip")));
    }
}
