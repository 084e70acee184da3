/*
 * Lists the connected joysticks and reads their controls through SDL3, with no window or event
 * loop. List starts SDL once, then syncs the Open cache against SDL's current instance ids: it
 * closes devices that have gone and opens new ones, recording their fixed details. Read polls only
 * the devices in that cache, so a device plugged in later shows up in Read only after the next
 * List. Every SDL call and every change to Open or _started happens under the Gate lock.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace FM2Launcher;

/// <summary>
/// The connected joysticks and their controls, read through SDL3: the SDL3.dll beside the
/// launcher on Windows, the system's libSDL3 on Linux. Only SDL_Init, SDL_GetJoysticks and the
/// joystick calls are bound: no windows, no events that need a message pump.
/// </summary>
public static class Joysticks
{
    private const string Lib = "SDL3";

    /// <summary>
    /// Two ulongs give the 16 bytes of SDL's GUID, passed by value to SDL_GUIDToString.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Guid16
    {
        public ulong A, B;
    }

    /// <summary>
    /// SDL3 returns a one-byte C bool, hence U1 here and on the other bool imports.
    /// </summary>
    [DllImport(Lib)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool SDL_Init(uint flags);

    [DllImport(Lib)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool SDL_SetHint(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

    /// <summary>
    /// SDL_GetJoysticks returns an array of 32-bit instance ids that the caller frees with
    /// SDL_free; the count comes back through the out parameter.
    /// </summary>
    [DllImport(Lib)] private static extern nint SDL_GetJoysticks(out int count);
    [DllImport(Lib)] private static extern void SDL_free(nint p);
    [DllImport(Lib)] private static extern nint SDL_OpenJoystick(uint id);
    [DllImport(Lib)] private static extern void SDL_CloseJoystick(nint j);
    [DllImport(Lib)] private static extern nint SDL_GetJoystickName(nint j);
    [DllImport(Lib)] private static extern Guid16 SDL_GetJoystickGUID(nint j);
    [DllImport(Lib)] private static extern void SDL_GUIDToString(Guid16 guid, byte[] buf, int len);
    [DllImport(Lib)] private static extern int SDL_GetJoystickType(nint j);
    [DllImport(Lib)] private static extern ushort SDL_GetJoystickVendor(nint j);
    [DllImport(Lib)] private static extern ushort SDL_GetJoystickProduct(nint j);
    [DllImport(Lib)] private static extern int SDL_GetNumJoystickAxes(nint j);
    [DllImport(Lib)] private static extern int SDL_GetNumJoystickButtons(nint j);
    [DllImport(Lib)] private static extern int SDL_GetNumJoystickHats(nint j);
    [DllImport(Lib)] private static extern short SDL_GetJoystickAxis(nint j, int axis);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool SDL_GetJoystickAxisInitialState(nint j, int axis, out short state);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool SDL_GetJoystickButton(nint j, int button);
    [DllImport(Lib)] private static extern byte SDL_GetJoystickHat(nint j, int hat);
    /// <summary>
    /// With no event pump, this refreshes device and control state before it is read.
    /// </summary>
    [DllImport(Lib)] private static extern void SDL_UpdateJoysticks();

    /// <summary>
    /// This is SDL_INIT_JOYSTICK.
    /// </summary>
    private const uint InitJoystick = 0x200;

    private static readonly object Gate = new();
    /// <summary>
    /// Set only when SDL_Init succeeds, so a failed start is tried again on the next List.
    /// </summary>
    private static bool _started;
    /// <summary>
    /// Owns every open SDL handle; a handle is closed only when List finds its device gone.
    /// </summary>
    private static readonly List<Device> Open = [];

    /// <summary>One opened device: the SDL handle, and what never changes while it is open.</summary>
    public sealed class Device
    {
        internal nint Handle;
        /// <summary>
        /// The SDL instance id, compared against SDL_GetJoysticks to detect unplugged and new
        /// devices.
        /// </summary>
        internal uint Id;
        public string Guid { get; init; } = "";
        public string Name { get; init; } = "";
        public string Kind { get; init; } = "";
        public int Axes { get; init; }
        public int Buttons { get; init; }
        public int Hats { get; init; }
        /// <summary>The resting position of each axis, read when the device was opened:
        /// <c>SDL_GetJoystickAxisInitialState</c> when SDL has it, otherwise the
        /// value read then.</summary>
        public short[] Rest { get; init; } = [];
    }

    /// <summary>One device's controls at a moment: axes at the raw range (-32768..32767), buttons
    /// pressed or not, and each hat pointing up=1 right=2 down=4 left=8 (0 centred).</summary>
    public sealed record State(string Guid, short[] Axes, bool[] Buttons, int[] Hats);

    /// <summary>
    /// On Linux the soname goes through the system library search; on Windows it is a full path
    /// beside the launcher.
    /// </summary>
    private static string LibraryFile =>
        Platform.Linux
            ? "libSDL3.so.0"
            : Path.Combine(Path.GetDirectoryName(Paths.Exe)!, "SDL3.dll");

    /// <summary>
    /// Resolves SDL3 to <see cref="LibraryFile"/> explicitly, so the imports bind to that copy.
    /// </summary>
    static Joysticks()
    {
        // Only the name SDL3 is redirected; if that load fails, returning zero leaves the
        // runtime's default probing to try.
        NativeLibrary.SetDllImportResolver(typeof(Joysticks).Assembly,
            (name, _, _) => name == Lib
                && NativeLibrary.TryLoad(LibraryFile, out nint h) ? h : nint.Zero);
    }

    private static bool Start()
    {
        if (_started)
        {
            return true;
        }
        // A missing library returns false without setting _started, so a later call can retry.
        if (Platform.Linux
            ? !NativeLibrary.TryLoad(LibraryFile, out _)
            : !File.Exists(LibraryFile))
        {
            return false;
        }
        // Hints go in before SDL_Init: background events keep readings coming while the launcher
        // is unfocused, HIDAPI is off except for the PS4, PS5 and Switch drivers, and RawInput and
        // XInput are off.
        SDL_SetHint("SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS", "1");
        SDL_SetHint("SDL_JOYSTICK_HIDAPI", "0");
        SDL_SetHint("SDL_JOYSTICK_HIDAPI_PS4", "1");
        SDL_SetHint("SDL_JOYSTICK_HIDAPI_PS5", "1");
        SDL_SetHint("SDL_JOYSTICK_HIDAPI_SWITCH", "1");
        SDL_SetHint("SDL_JOYSTICK_RAWINPUT", "0");
        SDL_SetHint("SDL_XINPUT_ENABLED", "0");
        return _started = SDL_Init(InitJoystick);
    }

    /// <summary>
    /// Maps SDL's joystick type numbers, for example 2 to "wheel"; 0 and unknown values give
    /// "device".
    /// </summary>
    private static string KindOf(int type) => type switch
    {
        1 => "gamepad",
        2 => "wheel",
        3 => "arcade stick",
        4 => "flight stick",
        5 => "dance pad",
        6 => "guitar",
        7 => "drum kit",
        8 => "arcade pad",
        9 => "pedals / throttle",
        _ => "device",
    };

    /// <summary>
    /// Every connected device: newly plugged ones are opened, unplugged ones closed.
    /// Empty if SDL could not start.
    /// </summary>
    public static List<Device> List()
    {
        lock (Gate)
        {
            if (!Start())
            {
                return [];
            }
            SDL_UpdateJoysticks();
            List<uint> ids = [];
            nint list = SDL_GetJoysticks(out int count);
            for (int i = 0; i < count; i++)
            {
                // Each id is four bytes: with a count of 3 the reads are at offsets 0, 4 and 8.
                ids.Add((uint)Marshal.ReadInt32(list, i * 4));
            }
            if (list != nint.Zero)
            {
                SDL_free(list);
            }
            // ToList takes a copy so Open can be changed inside the loop.
            foreach (Device d in Open.Where(d => !ids.Contains(d.Id)).ToList())
            {
                SDL_CloseJoystick(d.Handle);
                Open.Remove(d);
            }
            // A device that fails to open is not added, so it is tried again on the next List.
            foreach (uint id in ids.Where(id => Open.All(d => d.Id != id)))
            {
                nint h = SDL_OpenJoystick(id);
                if (h == nint.Zero)
                {
                    continue;
                }
                // The GUID text is ASCII; the unused bytes stay zero and are trimmed below.
                byte[] g = new byte[64];
                SDL_GUIDToString(SDL_GetJoystickGUID(h), g, g.Length);
                // A negative count from SDL becomes zero, so the arrays here and in Read stay
                // valid.
                int axes = Math.Max(0, SDL_GetNumJoystickAxes(h));
                var rest = new short[axes];
                for (int i = 0; i < axes; i++)
                {
                    if (!SDL_GetJoystickAxisInitialState(h, i, out rest[i]))
                    {
                        // Without a recorded initial state, the axis value at open time serves as
                        // its rest.
                        rest[i] = SDL_GetJoystickAxis(h, i);
                    }
                }
                Open.Add(new Device
                {
                    Handle = h,
                    Id = id,
                    Guid = Encoding.ASCII.GetString(g).TrimEnd('\0'),
                    Name = Marshal.PtrToStringUTF8(SDL_GetJoystickName(h)) ?? "?",
                    Kind = KindOf(SDL_GetJoystickType(h)),
                    Axes = axes,
                    Buttons = Math.Max(0, SDL_GetNumJoystickButtons(h)),
                    Hats = Math.Max(0, SDL_GetNumJoystickHats(h)),
                    Rest = rest,
                });
            }
            // Returns a copy, so callers cannot change the cache.
            return Open.ToList();
        }
    }

    /// <summary>Every connected device's controls now. Empty if SDL could not start.</summary>
    public static List<State> Read()
    {
        lock (Gate)
        {
            // Before a successful List this is empty.
            if (!_started)
            {
                return [];
            }
            SDL_UpdateJoysticks();
            var states = new List<State>();
            foreach (Device d in Open)
            {
                // Arrays are sized by the counts recorded at open, so indices stay within what SDL
                // reported.
                var axes = new short[d.Axes];
                for (int i = 0; i < d.Axes; i++)
                {
                    axes[i] = SDL_GetJoystickAxis(d.Handle, i);
                }
                var buttons = new bool[d.Buttons];
                for (int i = 0; i < d.Buttons; i++)
                {
                    buttons[i] = SDL_GetJoystickButton(d.Handle, i);
                }
                var hats = new int[d.Hats];
                for (int i = 0; i < d.Hats; i++)
                {
                    // The hat value is a bit mask, so up and right together read 3 (1 | 2).
                    hats[i] = SDL_GetJoystickHat(d.Handle, i);
                }
                states.Add(new State(d.Guid, axes, buttons, hats));
            }
            return states;
        }
    }
}
