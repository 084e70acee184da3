/*
 * Shared fixtures for the launcher tests. Setup provides the environment set before any launcher
 * code runs, a reset to an empty install, and small file and polling helpers. Package builds STFS
 * package images in memory and writes each one in a single call. Listener is a throwaway HTTP
 * server that both answers and records requests, so tests can check what the code under test sent.
 * Because all of this state is static and on disk, the assembly attribute below turns off parallel
 * test runs.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using FM2Launcher;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FM2Launcher.Tests;

/// <summary>
/// Imported with using static, so tests call Fresh, Write, Until and GameDb without a prefix.
/// </summary>
static class Setup
{
    public static readonly string Base = AppContext.BaseDirectory;

    // Paths reads these once, at first use, so they are set as the assembly loads.
    [ModuleInitializer]
    internal static void Init()
    {
        // The process id in the folder name keeps concurrent test processes from sharing a compat
        // folder.
        Environment.SetEnvironmentVariable("FM2_COMPATDATA", Path.Combine(Path.GetTempPath(), "fm2-tests-" + Environment.ProcessId));
        Environment.SetEnvironmentVariable("PROTON", Path.Combine(Base, "proton"));
        Environment.SetEnvironmentVariable("FM2_STANDIN_SECONDS", "2");
        foreach (var f in new[] { "proton", "fm2.exe", "career/random_events.py" })
            File.SetUnixFileMode(Path.Combine(Base, f), (UnixFileMode)0b111_101_101);
    }

    /// <summary>An empty user folder and install, with online play off.</summary>
    public static void Fresh()
    {
        // Each folder is removed whole; Base/mods and Base/patch are included because tests
        // install into them.
        foreach (var dir in new[] { Paths.User, Paths.GameDir, Path.Combine(Paths.Root, "dlc"), Path.Combine(Paths.Root, "update"),
                     Path.Combine(Paths.Root, "out"), Path.Combine(Base, "mods"), Path.Combine(Base, "patch") })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        File.Delete(Path.Combine(Paths.Root, "fm2.log"));
        // Online stays off unless a Listener points the setting at itself, so no test reaches an
        // outside server.
        GameSettings.SetValue("online_server", "off");
    }

    /// <summary>
    /// Creates the parent folders first and returns the path, so calls can be nested inside Path
    /// arguments.
    /// </summary>
    public static string Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Polls every 50 ms and throws TimeoutException once more than the given seconds have passed,
    /// so a wait that never succeeds fails the test instead of hanging it.
    /// </summary>
    public static void Until(Func<bool> done, int seconds)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException();
            Thread.Sleep(50);
        }
    }

    /// <summary>The game's database, built from the stand-in's SQL with Python's sqlite3.</summary>
    public static void GameDb()
    {
        string db = Path.Combine(Paths.GameDir, "Media", "DB", "gamedb.slt");
        Directory.CreateDirectory(Path.GetDirectoryName(db)!);
        // Runs sqlite3's executescript in python3, with the database path and the SQL file passed
        // as argv[1] and argv[2], so the paths need no quoting; a non-zero exit fails the test.
        var p = Process.Start("python3", ["-c", "import sqlite3,sys; sqlite3.connect(sys.argv[1]).executescript(open(sys.argv[2]).read())",
            db, Path.Combine(Base, "gamedb.sql")])!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }
}

/// <summary>Writes small STFS packages (../shared/stfs.md): header 0xAD0E with one hash table a
/// level, the file table in block 0 and the files' data after it. A scattered file's blocks are
/// laid out backwards and chained through their hash entries.</summary>
static class Package
{
    /// <summary>
    /// Offset of block 0; everything before it is header.
    /// </summary>
    const int First = 0xB000;

    /// <summary>
    /// File offset of data block n, skipping one hash-table block per 0xAA data blocks plus one
    /// more block once n reaches 0xAA. For example, n=0 gives 0xB000+0x1000*1 = 0xC000, n=0xA9
    /// gives block 0xAA after First, and n=0xAA gives 0xAA+1+1+1 = block 0xAD.
    /// </summary>
    static long Data(int n) => First + 0x1000L * (n + n / 0xAA + 1 + (n >= 0xAA ? 1 : 0));
    /// <summary>
    /// Offset of block n's 0x18-byte hash entry. Blocks below 0xAA use the table at First itself.
    /// For n=0xAA the table sits at block (1*0xAB)+1 = 0xAC, just before that group's first data
    /// block at 0xAD.
    /// </summary>
    static long Hash(int n) => First + 0x1000L * (n < 0xAA ? 0 : (n / 0xAA) * 0xAB + 1) + (n % 0xAA) * 0x18;

    public static string Write(string path, string magic, uint title, uint type, string name,
        (string Path, byte[] Data, bool Scattered)[] files, ulong profile = 0)
    {
        var image = new MemoryStream();
        // Seeks and writes; the MemoryStream grows as needed and fills any gap with zeros, so
        // fields can be written in any order.
        void Put(long at, ReadOnlySpan<byte> b) { image.Position = at; image.Write(b); }
        // Writes the low `size` bytes of v big-endian: v=0x0001_2345 with size 3 writes 01 23 45.
        void Be(long at, uint v, int size) { var b = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, v); Put(at, b.AsSpan(4 - size)); }
        // Writes the low three bytes of v little-endian.
        void Le24(long at, int v) => Put(at, new[] { (byte)v, (byte)(v >> 8), (byte)(v >> 16) });

        Put(0, Encoding.ASCII.GetBytes(magic));
        Be(0x340, 0xAD0E, 4);
        Be(0x344, type, 4);
        Be(0x360, title, 4);
        // The 64-bit profile id is stored as its high then low 32 bits.
        Be(0x371, (uint)(profile >> 32), 4);
        Be(0x375, (uint)profile, 4);
        Put(0x379, [0x24, 0, 1, 1, 0]);
        // Display name in UTF-16 big-endian.
        Put(0x411, Encoding.BigEndianUnicode.GetBytes(name));

        // Every path already in the file table; its index in this list is its index in the table.
        var entries = new List<string>();
        // Next free data block; it starts at 1 because block 0 holds the file table.
        int next = 1;
        foreach (var (file, data, scattered) in files)
        {
            string[] parts = file.Split('/');
            // 0xFFFF as parent marks an entry at the top level.
            int parent = 0xFFFF;
            for (int i = 0; i < parts.Length; i++)
            {
                string at = string.Join('/', parts[..(i + 1)]);
                int index = entries.IndexOf(at);
                bool dir = i < parts.Length - 1;
                // A folder already listed is reused; a file always gets a fresh entry.
                if (index < 0 || !dir)
                {
                    index = entries.Count;
                    entries.Add(at);
                    // Rounds up to whole blocks: 0x1007 bytes takes 2, and folders take none.
                    int count = dir ? 0 : (data.Length + 0xFFF) / 0x1000;
                    // Entries are 0x40 bytes each in block 0, which leaves room for 0x1000 / 0x40
                    // = 64 of them.
                    long e = Data(0) + index * 0x40;
                    Put(e, Encoding.ASCII.GetBytes(parts[i]));
                    // Name length in the low bits, 0x80 for folders and 0x40 only for files whose
                    // blocks are not scattered.
                    Put(e + 0x28, [(byte)(parts[i].Length | (dir ? 0x80 : scattered ? 0 : 0x40))]);
                    Le24(e + 0x29, count);
                    Le24(e + 0x2C, count);
                    Be(e + 0x32, (uint)parent, 2);
                    Be(e + 0x34, dir ? 0 : (uint)data.Length, 4);
                    // the file's blocks in reading order: next, next+1, ... or backwards
                    var blocks = Enumerable.Range(next, count).ToArray();
                    if (scattered) Array.Reverse(blocks);
                    // The start block is the first in reading order, which for a scattered file is
                    // its highest block.
                    Le24(e + 0x2F, count > 0 ? blocks[0] : 0);
                    for (int b = 0; b < count; b++)
                    {
                        // The last block may be short, so Math.Min copies only the bytes that
                        // remain.
                        Put(Data(blocks[b]), data.AsSpan(b * 0x1000, Math.Min(0x1000, data.Length - b * 0x1000)));
                        // Every block except the last names its successor in the 3 bytes at +0x15
                        // of its hash entry; the last block's link stays zero.
                        if (b + 1 < count) Be(Hash(blocks[b]) + 0x15, (uint)blocks[b + 1], 3);
                    }
                    // Advancing next by the count keeps the files' blocks from ever overlapping.
                    next += count;
                }
                parent = index;
            }
        }
        // Total number of blocks used, including block 0.
        Be(0x395, (uint)next, 4);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, image.ToArray());
        return path;
    }

    /// <summary>
    /// A one-file DLC package with the title id used throughout the tests and type 2; by default it
    /// holds Media/DLCZips/car.zip containing "car".
    /// </summary>
    public static string Dlc(string path, string name, string file = "Media/DLCZips/car.zip", string text = "car")
        => Write(path, "LIVE", 0x4D5307EA, 2, name, [(file, Encoding.UTF8.GetBytes(text), false)]);
}

/// <summary>A small HTTP server on 127.0.0.1: answers each POST or GET through Answer and keeps
/// what arrived.</summary>
sealed class Listener : IDisposable
{
    readonly HttpListener _http = new();
    public readonly List<(string Path, string Body)> Got = [];
    public string Url { get; }

    /// <summary>
    /// answer gets the request path and body; returning null makes the reply a 404, anything else
    /// is sent back with a 200.
    /// </summary>
    public Listener(Func<string, string, string?> answer)
    {
        // Binding port 0 lets the system pick a free port, which is released again for the
        // HttpListener to use.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _http.Prefixes.Add(Url + "/");
        _http.Start();
        Task.Run(async () =>
        {
            while (_http.IsListening)
            {
                HttpListenerContext c;
                // Dispose closes the listener, GetContextAsync then throws, and the catch ends the
                // loop.
                try { c = await _http.GetContextAsync(); } catch { return; }
                string body = await new StreamReader(c.Request.InputStream).ReadToEndAsync();
                string path = c.Request.Url!.AbsolutePath;
                // Requests are recorded from a background task, so additions are locked.
                lock (Got) Got.Add((path, body));
                string? text = answer(path, body);
                c.Response.StatusCode = text == null ? 404 : 200;
                await c.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(text ?? ""));
                c.Response.Close();
            }
        });
        // Points the launcher's online_server at this server so the code under test talks to it;
        // the next Fresh turns it off again.
        GameSettings.SetValue("online_server", Url);
    }

    public void Dispose() => _http.Close();
}
