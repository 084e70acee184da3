/*
 * Tests online play, friends and reports against a local Listener that stands in for the server.
 * Each test starts from Fresh with online off; creating a Listener switches the setting to its
 * address, and the tests check both the launcher's results and the request bodies the Listener
 * recorded. Cheats saved on the active profile block enabling online, and reports fail once online
 * is switched off again.
 */
using System.Text.Json;
using FM2Launcher;
using Xunit;
using static FM2Launcher.Tests.Setup;

namespace FM2Launcher.Tests;

public class OnlineTests
{
    [Fact]
    public void Online_toggles_and_is_refused_while_the_profile_has_cheats()
    {
        Fresh();
        Online.SetEnabled(true);
        // Enabling without a server set uses the default server.
        Assert.Equal(Online.DefaultServer, Online.Server);
        Online.SetEnabled(false);
        Assert.False(Online.Enabled);

        Directory.CreateDirectory(Path.Combine(Profiles.Root, "Player"));
        // A saved cheat on the Player profile refuses online and leaves the setting at "off".
        new Cheats { AllCars = true }.Save("Player");
        Assert.Contains("cheats", Assert.Throws<InvalidOperationException>(() => Online.SetEnabled(true)).Message);
        Assert.Equal("off", GameSettings.Value("online_server"));
    }

    [Fact]
    public async Task Friends_are_found_listed_and_removed_on_the_server()
    {
        Fresh();
        // The lookup answers with the account in lowercase while the online list has it in
        // uppercase, yet the friend shows as online below, so the match ignores case.
        using var server = new Listener((path, body) => path switch
        {
            "/" => "FM2 Live",
            "/players/find" => body == "alex" ? "player e000aaaabbbbcccc name Alex Racer" : "unknown",
            "/players/online" => "E000AAAABBBBCCCC",
            _ => null,
        });

        Profiles.List();   // as the page does on load: the active profile's folder
        // Ping succeeds because "/" answers with the expected text.
        Assert.True(await Friends.Ping());
        Friends.Add("alex");
        // Adding the same friend twice is refused, and so are names the server answers "unknown"
        // to.
        Assert.Throws<ArgumentException>(() => Friends.Add("alex"));
        Assert.Throws<ArgumentException>(() => Friends.Add("ghost"));
        Assert.Throws<ArgumentException>(() => Friends.Add("player"));
        var state = JsonSerializer.SerializeToElement(Friends.State());
        Assert.True(state.GetProperty("reachable").GetBoolean());
        Assert.Equal("Alex Racer", state.GetProperty("list")[0].GetProperty("name").GetString());
        Assert.True(state.GetProperty("list")[0].GetProperty("online").GetBoolean());

        // Removal works by the display name, given here in different case.
        Friends.Remove("alex racer");
        Assert.Equal(0, JsonSerializer.SerializeToElement(Friends.State()).GetProperty("list").GetArrayLength());
    }

    [Fact]
    public async Task Reports_and_logs_reach_the_server()
    {
        Fresh();
        using var server = new Listener((path, body) => path == "/reports" ? "http://127.0.0.1/reports/7" : path == "/logs" ? "kept" : null);
        var options = Reports.Options.Load();
        // A 32-character install id is made on first load and kept by later loads.
        Assert.Equal(32, options.InstallId.Length);
        options.ShareLogs = true;
        // Setting the last send an hour back makes the current play.log count as new.
        options.LastSentLog = DateTime.UtcNow.AddHours(-1);
        options.Save();
        Assert.Equal(options.InstallId, Reports.Options.Load().InstallId);
        Write(Path.Combine(Paths.Root, "out", "play.log"), "fm2: started");

        // A blank title is refused before anything is sent.
        Assert.Throws<ArgumentException>(() => Reports.SendBugAsync(" ", "it broke", "", false).GetAwaiter().GetResult());
        // The call returns the server's reply, the report's address.
        Assert.Equal("http://127.0.0.1/reports/7", await Reports.SendBugAsync("Crash", "it broke", "me@example.org", true));
        await Reports.SendLastLogAsync();

        // The report body is JSON carrying the title, the install id and the play log text.
        var report = JsonDocument.Parse(server.Got.Single(g => g.Path == "/reports").Body).RootElement;
        Assert.Equal("Crash", report.GetProperty("title").GetString());
        Assert.Equal(options.InstallId, report.GetProperty("installId").GetString());
        Assert.Equal("fm2: started", report.GetProperty("log").GetString());
        Assert.Contains("fm2: started", server.Got.Single(g => g.Path == "/logs").Body);
        // Sending the log moves LastSentLog forward.
        Assert.True(Reports.Options.Load().LastSentLog > options.LastSentLog);

        // With nothing new since the last send, no second /logs request is made.
        await Reports.SendLastLogAsync();   // nothing new since
        Assert.Single(server.Got, g => g.Path == "/logs");
        GameSettings.SetValue("online_server", "off");
        await Assert.ThrowsAsync<InvalidOperationException>(() => Reports.SendBugAsync("Crash", "again", "", false));
    }
}
