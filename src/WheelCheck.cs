using System.Linq;

namespace FM2Launcher;

// What the wheel check last wrote to wheel.txt: the device name, its GUID and whether force
// feedback came up. Null when the file is missing or unreadable.
internal static class WheelCheck
{
    public sealed record Result(bool Found, string Name, string Id, bool ForceFeedback);

    public static Result? Get()
    {
        try
        {
            var file = Path.Combine(Paths.User, "wheel.txt");
            if (!File.Exists(file)) return null;
            var lines = File.ReadAllLines(file).Select(l => l.Trim()).ToArray();
            // A file that lacks a name or GUID line means no wheel was found, not null.
            if (lines.Length < 2 || lines[0].Length == 0) return new Result(false, "", "", false);
            // Force feedback counts only when a third line reads exactly "force feedback".
            return new Result(true, lines[0], lines[1], lines.Length > 2 && lines[2] == "force feedback");
        }
        catch { return null; }
    }
}
