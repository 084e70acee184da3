using System.Buffers.Binary;
using System.Text;

namespace FM2Launcher;

/// <summary>An Xbox 360 package (STFS): its header, its file table and its files' data. Installing
/// one lays its files out in a folder named after the package file, with its title beside it.</summary>
public sealed class Stfs : IDisposable
{
    const int Block = 0x1000, Group = 0xAA, Group1 = 0x70E4;

    public sealed record Entry(string Path, bool Directory, long Size, int FirstBlock, bool Consecutive);

    readonly FileStream _file;
    readonly int _sex, _separation;
    readonly long _first;
    readonly uint _allocated;
    readonly List<Entry> _entries = [];

    public uint TitleId { get; }
    public uint ContentType { get; }
    /// <summary>The name in the first locale.</summary>
    public string DisplayName { get; }

    public Stfs(string path)
    {
        _file = File.OpenRead(path);
        try
        {
            var head = new byte[0x491];
            int got = _file.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
            string magic = Encoding.ASCII.GetString(head, 0, Math.Min(4, got));
            if (!IsMagic(magic) || got < head.Length)
                throw new InvalidDataException("That file isn't an Xbox 360 content package.");
            ContentType = BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(0x344));
            TitleId = BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(0x360));
            DisplayName = Encoding.BigEndianUnicode.GetString(head, 0x411, 0x80).Split('\0')[0].Trim();
            _separation = head[0x37B];
            _sex = ~_separation & 1;
            _first = (BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(0x340)) + 0xFFF) & ~0xFFFL;
            _allocated = BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(0x395));
            ReadTable(head[0x37C] | head[0x37D] << 8, Int24(head, 0x37E));
        }
        catch
        {
            _file.Dispose();
            throw;
        }
    }

    /// <summary>The magic words a package starts with.</summary>
    internal static bool IsMagic(string magic) => magic is "CON " or "LIVE" or "PIRS";

    static int Int24(byte[] b, int at) => b[at] | b[at + 1] << 8 | b[at + 2] << 16;

    // Where data block n sits in the file: the hash tables lie between the data blocks.
    long Offset(int n)
    {
        long b = n + (((n + Group) / Group) << _sex);
        if (n >= Group) b += ((n + Group1) / Group1) << _sex;
        if (n >= Group1) b += 1 << _sex;
        return _first + Block * b;
    }

    // The block after n in a chain: the next-block field of n's hash entry.
    int Next(int n)
    {
        long at;
        if (_allocated <= Group) at = _first + (_separation & 2) * 0x800;
        else
        {
            // The first group's table leads the package; the level-1 table follows that group.
            int step = _sex == 0 ? 0xAB : 0xAC;
            long table = n < Group ? 0 : (n / Group) * step + (((n / Group1) + 1) << _sex);
            if (n >= Group1) table += 1 << _sex;
            // With two tables a level, the level above says which copy is live (known here while
            // the package has one level-1 table).
            if (_sex == 1 && _allocated <= Group1)
            {
                long above = _first + Block * (step + (_separation & 2) / 2) + (n / Group) * 0x18;
                if ((Read(above + 0x14, 1)[0] & 0x40) != 0) table++;
            }
            at = _first + Block * table;
        }
        var e = Read(at + (n % Group) * 0x18 + 0x15, 3);
        return e[0] << 16 | e[1] << 8 | e[2];
    }

    byte[] Read(long at, int count)
    {
        var buf = new byte[count];
        _file.Position = at;
        _file.ReadExactly(buf);
        return buf;
    }

    void ReadTable(int blocks, int block)
    {
        var raw = new List<(string Name, int Flags, int First, int Parent, long Size)>();
        for (int i = 0; i < blocks; i++)
        {
            if (i > 0) block = Next(block);
            var data = Read(Offset(block), Block);
            for (int e = 0; e < Block; e += 0x40)
            {
                string name = Encoding.ASCII.GetString(data, e, 0x28).Split('\0')[0];
                if (name.Length == 0) goto done;
                raw.Add((name, data[e + 0x28], Int24(data, e + 0x2F),
                    BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(e + 0x32)),
                    BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(e + 0x34))));
            }
        }
    done:
        string PathOf(int i) => raw[i].Parent == 0xFFFF || raw[i].Parent >= raw.Count
            ? raw[i].Name : PathOf(raw[i].Parent) + "/" + raw[i].Name;
        for (int i = 0; i < raw.Count; i++)
            if ((raw[i].Flags & 0x3F) != 0)
                _entries.Add(new Entry(PathOf(i), (raw[i].Flags & 0x80) != 0, raw[i].Size, raw[i].First,
                    (raw[i].Flags & 0x40) != 0));
    }

    /// <summary>Every file and folder, with its path from the package's root.</summary>
    public IReadOnlyList<Entry> Files() => _entries;

    /// <summary>Writes every file into dir, with its folders.</summary>
    public void Extract(string dir)
    {
        Directory.CreateDirectory(dir);
        foreach (var e in _entries)
        {
            string to = Path.Combine(dir, e.Path);
            if (e.Directory) { Directory.CreateDirectory(to); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            using var output = File.Create(to);
            long left = e.Size;
            for (int block = e.FirstBlock; left > 0;)
            {
                int n = (int)Math.Min(Block, left);
                output.Write(Read(Offset(block), n));
                left -= n;
                // the next block only while there is more to read
                if (left > 0) block = e.Consecutive ? block + 1 : Next(block);
            }
        }
    }

    /// <summary>Installs a package into dir/&lt;file name&gt;/, replacing an older copy, with its
    /// title beside it (UTF-16LE) and, for a mod, an empty .mod marker.</summary>
    public static void Install(string file, string dir, bool mod)
    {
        string id = Path.GetFileName(file);
        using var package = new Stfs(file);
        string to = Path.Combine(dir, id);
        if (Directory.Exists(to)) Directory.Delete(to, true);
        else if (File.Exists(to)) File.Delete(to);
        try { package.Extract(to); }
        catch
        {
            if (Directory.Exists(to)) Directory.Delete(to, true);
            throw;
        }
        File.WriteAllBytes(to + ".title", Encoding.Unicode.GetBytes(package.DisplayName));
        if (mod) File.WriteAllText(to + ".mod", "");
    }

    /// <summary>A title update's files go straight into dir (default.xexp at dir/default.xexp).</summary>
    public static void InstallTitleUpdate(string file, string dir)
    {
        using var package = new Stfs(file);
        package.Extract(dir);
    }

    public void Dispose() => _file.Dispose();
}
