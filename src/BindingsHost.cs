using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Photino.NET;

namespace FM2Launcher;

/// <summary>
/// Web side of the control binder: streams the device list and the live
/// joystick state (30 Hz) to the controls.html iframe over the Photino
/// message bridge, and answers its init/save/ffb requests. The push comes
/// off a timer thread and is handed to the GUI thread.
/// </summary>
public sealed class BindingsHost
{
    private const string Frame = "controls";

    /// <summary>
    /// Web defaults write camelCase names, so d.Guid reaches the page as "guid".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly PhotinoWindow _window;
    private readonly Timer _poll;
    private int _rescan;

    public BindingsHost(PhotinoWindow window)
    {
        _window = window;
        // SendWebMessage is a GUI-thread call: hand each tick to the window.
        _poll = new Timer(_ => _window.Invoke(Push));
    }

    /// <summary>The page's visibility gate: poll and stream only while the
    /// Controls tab is the one being looked at.</summary>
    public bool Active
    {
        // Resetting the counter makes the first tick resend the device list; a due time of 0 fires
        // at once, and 33 ms is about 30 Hz.
        set { _rescan = 0; _poll.Change(value ? 0 : Timeout.Infinite, value ? 33 : Timeout.Infinite); }
    }

    private void Post(object o) => _window.SendWebMessage(
        JsonSerializer.Serialize(new { frame = Frame, message = o }, Json));

    private void Push()
    {
        // The device list goes out on the first tick after activation and then every 60th; at 33
        // ms per tick that is about every 2 seconds, while state goes every tick.
        if (_rescan++ % 60 == 0)
            Post(new { type = "devices", devices = Devices() });
        Post(new { type = "state", devices = Joysticks.Read() });
    }

    private static object Devices() => Joysticks.List().Select(d => new
    { d.Guid, d.Name, d.Kind, d.Axes, d.Buttons, d.Hats, d.Rest });

    public void OnMessage(JsonNode msg)
    {
        // A missing id becomes 0; the reply echoes it so the page can match the answer to its
        // request.
        var id = (int?)msg?["id"] ?? 0;
        var cmd = (string?)msg?["cmd"] ?? "";
        try
        {
            object payload = cmd switch
            {
                "init" => Init(),
                "save" => Save(msg?["args"]),
                "ffb" => SetForce(msg?["args"]),
                _ => throw new ArgumentException("Unknown command " + cmd + ".")
            };
            Post(new { id, ok = true, data = payload });
        }
        catch (Exception e)
        {
            // Every failure, an unknown command included, still gets a reply, with ok false.
            Post(new { id, ok = false, error = e.Message });
        }
    }

    private static object Init()
    {
        var (bindings, names) = WheelBindings.Load();
        return new
        {
            devices = Devices(),
            bindings,
            names,
            // Locked while the game is running.
            locked = Game.Running,
            force = Force(GameSettings.Load())
        };
    }

    private static object Force(GameSettings s) => new
    {
        wheelStrength = s.WheelStrength,
        wheelSpring = s.WheelSpring,
        wheelRotation = s.WheelRotation,
        wheelReverse = s.WheelReverse
    };

    /// <summary>Applies the force feedback values the page sends (only the
    /// ones given) and saves the settings.</summary>
    private static object SetForce(JsonNode? a)
    {
        var s = GameSettings.Load();
        // Absent keys keep the saved value.
        if (a?["wheelStrength"] is { } v) s.WheelStrength = (int)v;
        if (a?["wheelSpring"] is { } sp) s.WheelSpring = (int)sp;
        if (a?["wheelRotation"] is { } r) s.WheelRotation = (int)r;
        if (a?["wheelReverse"] is { } rev) s.WheelReverse = rev.GetValue<bool>();
        s.Save();
        return new { force = Force(s), locked = Game.Running };
    }

    private static object Save(JsonNode? a)
    {
        // An absent key is saved as an empty map.
        var bindings = a?["bindings"] != null
            ? JsonSerializer.Deserialize<Dictionary<string, List<string>>>(a["bindings"], Json)! : new Dictionary<string, List<string>>();
        var names = a?["names"] != null
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(a["names"], Json)! : new Dictionary<string, string>();
        WheelBindings.Save(bindings, names);
        return new { locked = Game.Running };
    }
}
