namespace FM2Launcher;

/// <summary>
/// The Online tab's connection: the server address is the game setting online_server.
/// Empty means <see cref="DefaultServer"/>, "off" means no connection. Turning it on is
/// refused while the current profile has cheats on, Rogue Mode is on, or Forza Plus 2 is on.
/// </summary>
internal static class Online
{
    /// <summary>The server used when none is set.</summary>
    public const string DefaultServer = "https://online-server.example";

    /// <summary>The reason the connection can't be on, or null: cheats on (the current profile), Rogue Mode on, or Forza Plus 2 on.</summary>
    public static string? Blocked()
    {
        // Checks run in a fixed order. The first reason found is returned.
        string profile = GameSettings.Load().Profile;
        if (Cheats.Load(Profiles.FolderName(profile)).Any)
        {
            return $"Off while {profile} has cheats on (Profiles tab).";
        }
        if (CareerMod.Roguelike.IsEnabled)
        {
            return "Off while Rogue Mode is on.";
        }
        if (ForzaPlus2.Enabled)
        {
            return "Off while Forza Plus 2 is on.";
        }
        return null;
    }

    /// <summary>The server the game connects to: online_server's value, DefaultServer when nothing is set, "" when it is "off".</summary>
    public static string Server =>
        GameSettings.Value("online_server").Trim() switch
        {
            "" => DefaultServer,
            "off" => "",
            var v => v,
        };

    /// <summary>
    /// True for the default or any custom server. False only for "off".
    /// </summary>
    public static bool Enabled => Server.Length > 0;

    /// <summary>Sets online_server to DefaultServer when <paramref name="on"/>, else to "off"; turning it on is refused while <see cref="Blocked"/> gives a reason.</summary>
    public static void SetEnabled(bool on)
    {
        if (on && Blocked() is { } blocked)
        {
            throw new InvalidOperationException(blocked);
        }
        // Off is written as "off", because an empty value means the default server.
        GameSettings.SetValue("online_server", on ? DefaultServer : "off");
    }

    /// <summary>
    /// Same checks in the same order as Blocked, with short labels. Keep the two in step.
    /// </summary>
    private static string? BlockedShort()
    {
        if (Cheats.Load(Profiles.FolderName(GameSettings.Load().Profile)).Any)
        {
            return "cheats on";
        }
        if (CareerMod.Roguelike.IsEnabled)
        {
            return "Rogue Mode";
        }
        if (ForzaPlus2.Enabled)
        {
            return "Forza Plus 2";
        }
        return null;
    }

    /// <summary>
    /// Leaves out cheats, which Blocked and BlockedShort include.
    /// </summary>
    private static bool ModBlocked => CareerMod.Roguelike.IsEnabled || ForzaPlus2.Enabled;

    public static object State() => new { enabled = Enabled, blockedBy = Blocked(), blockedShort = BlockedShort(),
        modBlocked = ModBlocked };
}
