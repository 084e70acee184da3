/*
 * Tests that Hypermode and WheelBindings save only allowed values and read back what they kept.
 * Each test saves a mix of valid and invalid entries, then checks the loaded result and, for
 * Hypermode, the exact hyper lines written to its file. Fresh runs first so that no earlier
 * settings file affects the result.
 */
using FM2Launcher;
using Xunit;
using static FM2Launcher.Tests.Setup;

namespace FM2Launcher.Tests;

public class SettingsTests
{
    [Fact]
    public void Hypermode_keeps_allowed_values_and_writes_hyper_lines_for_changes()
    {
        Fresh();
        Hypermode.Save(new Hypermode.Settings
        {
            Enabled = true, Preset = "My Preset!",
            Values = new() { ["aniso"] = "4", ["helpers"] = "33", ["freeze"] = "1", ["cull_all"] = "1", ["decimate"] = "50", ["vcache"] = "1" },
        });

        var read = Hypermode.Load();
        Assert.True(read.Enabled);
        // Characters other than letters and digits are dropped from the preset name.
        Assert.Equal("MyPreset", read.Preset);
        Assert.Equal("4", read.Values["aniso"]);
        // "33" is not kept for helpers and reads back as "100".
        Assert.Equal("100", read.Values["helpers"]);
        var lines = File.ReadAllLines(Hypermode.File);
        // Pins the exact hyper lines and their order: helpers and cull_all write none, freeze=1
        // writes hyper_freeze=120 plus hyper_freeze_refresh=3, and vcache=1 writes hyper_vcache=2.
        Assert.Equal(["hyper=off", "hyper_aniso=4", "hyper_freeze=120", "hyper_freeze_refresh=3", "hyper_decimate=50", "hyper_vcache=2"],
            lines.Where(l => l.StartsWith("hyper")));
    }

    [Fact]
    public void Bindings_keep_only_valid_sources()
    {
        Fresh();
        WheelBindings.Save(new()
        {
            ["steer"] = ["G1/a0-", "G1/zz"], ["a"] = ["G1/b12"], ["up"] = ["G1/h0u", "G1/h0x"],
            ["brake"] = ["keyboard/k300", "keyboard/k32"], ["nitro"] = ["G1/b1"],
        }, new() { ["G1"] = "Wheel", ["G2"] = "Gone" });

        var (map, names) = WheelBindings.Load();
        // From each list only the valid sources survive: "G1/zz", "G1/h0x" and "keyboard/k300" are
        // dropped.
        Assert.Equal(["G1/a0-"], map["steer"]);
        Assert.Equal(["G1/b12"], map["a"]);
        Assert.Equal(["G1/h0u"], map["up"]);
        Assert.Equal(["keyboard/k32"], map["brake"]);
        // nitro does not come back at all, and G2, which no kept binding uses, is dropped from the
        // names.
        Assert.False(map.ContainsKey("nitro"));
        Assert.Equal(new Dictionary<string, string> { ["G1"] = "Wheel" }, names);
    }
}
