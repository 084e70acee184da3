using System.Globalization;
using System.Text.Json;

namespace FM2Launcher;

// Bug reports and the last run's log, sent to the online server (the one settings names).
public static class Reports
{
    static string Log => Path.Combine(Paths.Root, "out", "play.log");

    /// <summary>The player's choices, kept in reports.ini in the user folder.</summary>
    public sealed class Options
    {
        public bool ShareLogs { get; set; }
        public bool NoticeShown { get; set; }
        public string InstallId { get; set; } = "";
        public DateTime LastSentLog { get; set; }

        static string File => Path.Combine(Paths.User, "reports.ini");

        /// <summary>The install's id is made on the first load and saved at once.</summary>
        public static Options Load()
        {
            var o = new Options();
            if (System.IO.File.Exists(File))
                foreach (string line in System.IO.File.ReadAllLines(File))
                {
                    string[] kv = line.Split('=', 2);
                    if (kv.Length < 2) continue;
                    switch (kv[0].Trim())
                    {
                        case "share_logs": o.ShareLogs = kv[1].Trim() == "1"; break;
                        case "notice_shown": o.NoticeShown = kv[1].Trim() == "1"; break;
                        case "install_id": o.InstallId = kv[1].Trim(); break;
                        case "last_sent_log":
                            DateTime.TryParse(kv[1].Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at);
                            o.LastSentLog = at;
                            break;
                    }
                }
            if (o.InstallId.Length == 0)
            {
                o.InstallId = Guid.NewGuid().ToString("N");
                o.Save();
            }
            return o;
        }

        public void Save()
        {
            Directory.CreateDirectory(Paths.User);
            System.IO.File.WriteAllText(File, $"share_logs={(ShareLogs ? 1 : 0)}\nnotice_shown={(NoticeShown ? 1 : 0)}\n"
                + $"install_id={InstallId}\nlast_sent_log={LastSentLog.ToString("o", CultureInfo.InvariantCulture)}\n");
        }
    }

    /// <summary>The last run's log, or null when there is none or it is empty.</summary>
    public static string? LogPreview()
    {
        try
        {
            string text = File.ReadAllText(Log);
            return text.Length > 0 ? text : null;
        }
        catch (IOException) { return null; }
    }

    /// <summary>Sends the last run's log when sharing is on and it is new since the last one sent.
    /// It runs as the game exits, so it never throws.</summary>
    public static async Task SendLastLogAsync()
    {
        try
        {
            var options = Options.Load();
            var log = new FileInfo(Log);
            if (!options.ShareLogs || !log.Exists || log.LastWriteTimeUtc <= options.LastSentLog) return;
            string body = JsonSerializer.Serialize(new { installId = options.InstallId, log = File.ReadAllText(Log) });
            if (await Task.Run(() => Friends.Post("/logs", body)) == null) return;
            options.LastSentLog = log.LastWriteTimeUtc;
            options.Save();
        }
        catch { }
    }

    /// <summary>Sends a bug report and returns its address on the server.</summary>
    public static async Task<string> SendBugAsync(string title, string description, string contact, bool withLog)
    {
        if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(description))
            throw new ArgumentException("Give the report a title and say what went wrong.");
        string body = JsonSerializer.Serialize(new
        {
            title, contact, installId = Options.Load().InstallId, description, log = withLog ? LogPreview() : null,
        });
        string? answer = await Task.Run(() => Friends.Post("/reports", body));
        return answer?.Trim() ?? throw new InvalidOperationException("The report server can't be reached. Try again later.");
    }
}
