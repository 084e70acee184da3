/*
 * Gathers a one-time snapshot of the host: the OS name, the GPU name, the driver, whether the GPU
 * counts as integrated, and a zero-copy flag. Get returns a Result that is built lazily and cached
 * for the life of the process. Probe picks the Windows or the Linux path once, and every later
 * call returns that same record. Each probe step has its own try, so a failure leaves only that
 * one field at its default (an empty string, false, or the bare OS name) and the other fields are
 * still filled in.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace FM2Launcher;

/// Two platform-specific probes, one shape: Linux reads /sys and lspci,
/// Windows asks D3D12CreateDevice and reads the display-class registry key.
/// On Windows the zero-copy verdict is whether the device exposes the newer
/// device interfaces; on Linux it is assumed unless the user file says otherwise.
static partial class SystemCheck
{
    public sealed record Result(bool ZeroCopy, string Os, string Gpu, string Driver, bool Integrated = false);

    /// <summary>
    /// Lazy's default thread-safety mode runs Probe only once, even when several threads call Get
    /// for the first time together.
    /// </summary>
    static readonly Lazy<Result> result = new(Probe);
    public static Result Get() => result.Value;

    static Result Probe()
        => OperatingSystem.IsWindows() ? ProbeWindows() : ProbeLinux();

    static Result ProbeLinux()
    {
        // On Linux zero-copy starts on. Only a zero_copy.txt in the user folder can change it:
        // exactly "1" after trimming keeps it on, and any other content turns it off.
        var zeroCopy = true;
        try
        {
            var f = Path.Combine(Paths.User, "zero_copy.txt");
            if (File.Exists(f)) zeroCopy = File.ReadAllText(f).Trim() == "1";
        }
        catch { /* known unknown */ }

        var os = "Linux";
        try
        {
            var name = File.ReadLines("/etc/os-release")
                           .FirstOrDefault(l => l.StartsWith("PRETTY_NAME="));
            // A line such as PRETTY_NAME="Example Linux" becomes Example Linux. If the line is
            // absent, os stays "Linux" but still gets " (kernel …)" appended. If os-release can't
            // be read, the exception skips the kernel suffix as well.
            if (name != null) os = name["PRETTY_NAME=".Length..].Trim('"');
            os += " (kernel " + File.ReadAllText("/proc/sys/kernel/osrelease").Trim() + ")";
        }
        catch { /* known unknown */ }

        var gpu = "";
        try
        {
            var psi = new ProcessStartInfo("lspci") { RedirectStandardOutput = true, UseShellExecute = false };
            using var p = Process.Start(psi)!;
            // The first line mentioning VGA or 3D controller wins, so with several GPUs the name
            // is whichever one lspci lists first.
            var line = p.StandardOutput.ReadToEnd().Split('\n')
                .FirstOrDefault(l => l.Contains("VGA") || l.Contains("3D controller"));
            if (line != null)
                gpu = line[(line.IndexOf(':', line.IndexOf(' ')) + 1)..].Trim();
        }
        catch { /* known unknown */ }

        var driver = "";
        // Modules are checked in this order, and the first one whose /sys/module directory exists
        // wins. Its version file is appended when present; otherwise only the module name is kept.
        string[] modules = ["nvidia", "amdgpu", "i915", "xe"];
        foreach (var mod in modules)
        {
            try
            {
                var ver = Path.Combine("/sys/module", mod, "version");
                if (Directory.Exists(Path.Combine("/sys/module", mod)))
                {
                    driver = File.Exists(ver) ? $"{mod} {File.ReadAllText(ver).Trim()}" : mod;
                    break;
                }
            }
            catch { /* known unknown */ }
        }

        // iGPU detection
        var isIntegrated = driver.StartsWith("i915") || driver.StartsWith("xe");
        // The Intel driver names give a first guess at integrated. The first DRM card reporting a
        // positive VRAM total overrides that guess. 1L << 30 is 1 GiB, so a card with 512 MiB
        // counts as integrated and one with 8 GiB does not. The pattern "card?" matches only
        // one-character suffixes such as card0.
        try
        {
            foreach (var c in Directory.GetDirectories("/sys/class/drm", "card?"))
            {
                var p = Path.Combine(c, "device", "mem_info_vram_total");
                if (File.Exists(p) && long.TryParse(File.ReadAllText(p).Trim(), out var vram) && vram > 0)
                { isIntegrated = vram <= (1L << 30); break; }
            }
        }
        catch { }

        return new(zeroCopy, os, gpu, driver, isIntegrated);
    }

    /// <summary>
    /// Passing a null adapter lets D3D12 use the default adapter. The int is an HRESULT, which is
    /// negative on failure.
    /// </summary>
    [DllImport("d3d12.dll", EntryPoint = "D3D12CreateDevice")]
    static extern int D3D12CreateDevice(nint adapter, int minimumFeatureLevel, ref Guid riid, out nint device);

    // IID_ID3D12Device as CreateDevice's riid.
    static readonly Guid IID_ID3D12Device = new("189819f1-1db6-4b57-be54-1821339b85f7");
    /// <summary>
    /// These newer interfaces are queried on the created device, and either one being available
    /// makes the zero-copy verdict true.
    /// </summary>
    static readonly Guid IID_ID3D12Device3 = new("81dadc15-2bad-4392-93c5-101345c4aa98");
    static readonly Guid IID_ID3D12Device13 = new("14eecffc-4df8-40f7-a118-5c816f45695e");
    const int D3D_FEATURE_LEVEL_12_0 = 0xc000;

    // One pass, no device kept.
    [SupportedOSPlatform("windows")]
    static Result ProbeWindows()
    {
        // Both flags start false. A missing d3d12.dll or a failed device creation therefore leaves
        // zero-copy off and the GPU treated as discrete, unless the user file below overrides it.
        bool zeroCopy = false, integrated = false;
        try
        {
            var iid = IID_ID3D12Device;
            if (D3D12CreateDevice(IntPtr.Zero, D3D_FEATURE_LEVEL_12_0, ref iid, out var device) >= 0
                && device != IntPtr.Zero)
            {
                integrated = IsUma(device);
                // Device13 is tried before Device3 and the loop stops at the first success. Each
                // interface obtained is released at once, because only its availability matters.
                Guid[] devices = [IID_ID3D12Device13, IID_ID3D12Device3];
                foreach (var did in devices)
                    if (Marshal.QueryInterface(device, in did, out var d) >= 0)
                    {
                        zeroCopy = true;
                        Marshal.Release(d);
                        break;
                    }
                Marshal.Release(device);
            }
        }
        catch { /* no d3d12 on this host */ }

        // A user file forces the verdict either way; it overrides the probe.
        try
        {
            var file = Path.Combine(Paths.User, "zero_copy.txt");
            // This runs after the device probe so the file wins either way, with the same rule as
            // on Linux: "1" means on, and anything else means off.
            if (File.Exists(file)) zeroCopy = File.ReadAllText(file).Trim() == "1";
        }
        catch { /* known unknown */ }

        var os = "Windows";
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // The build number comes from the registry and falls back to Environment.OSVersion
            // when the value is missing or not numeric. Builds of 22000 and above are labelled
            // Windows 11.
            var build = int.TryParse(k?.GetValue("CurrentBuildNumber") as string, out var n) ? n : Environment.OSVersion.Version.Build;
            var major = build >= 22000 ? "Windows 11" : "Windows 10";
            // When DisplayVersion is absent, the format leaves a double space, and Replace
            // collapses it: "Windows 10  (build N.0)" becomes "Windows 10 (build N.0)". A missing
            // UBR shows as 0.
            os = $"{major} {k?.GetValue("DisplayVersion") ?? ""} (build {build}.{k?.GetValue("UBR") ?? 0})".Replace("  ", " ");
        }
        catch { /* known unknown */ }

        var gpu = "";
        var driver = "";
        try
        {
            using var cls = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            foreach (var sub in cls?.GetSubKeyNames() ?? [])
            {
                // Subkeys whose names are not numeric are skipped; only numbered subkeys are read
                // as adapters.
                if (!int.TryParse(sub, out _)) continue;
                using var g = cls!.OpenSubKey(sub);
                var desc = g?.GetValue("DriverDesc") as string;
                // Descriptions containing "Basic" in any case are skipped. The first remaining
                // adapter in subkey order supplies both the GPU name and the driver, shown as
                // "version (date)".
                if (desc == null || desc.Contains("Basic", StringComparison.OrdinalIgnoreCase)) continue;
                gpu = desc;
                driver = $"{g!.GetValue("DriverVersion")} ({g.GetValue("DriverDate")})";
                break;
            }
        }
        catch { /* known unknown */ }

        return new(zeroCopy, os, gpu, driver, integrated);
    }

    /// <summary>
    /// C# structs are laid out sequentially by default, so field order and types matter if this is
    /// passed to native code.
    /// </summary>
    struct FeatureArchitecture
    {
        public uint NodeIndex;
        public int TileBasedRenderer, Uma, CacheCoherentUma;
    }
}
