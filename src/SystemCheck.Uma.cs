using System.Runtime.InteropServices;

namespace FM2Launcher;

static partial class SystemCheck
{
    // ID3D12Device::CheckFeatureSupport, slot 13 of the device's vtable.
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int CheckFeatureSupport(nint device, int feature, ref FeatureArchitecture data, int size);

    const int D3D12_FEATURE_ARCHITECTURE = 1;

    // Whether the device shares system memory (an integrated GPU); false when the call fails.
    static bool IsUma(nint device)
    {
        var check = Marshal.GetDelegateForFunctionPointer<CheckFeatureSupport>(
            Marshal.ReadIntPtr(Marshal.ReadIntPtr(device), 13 * IntPtr.Size));
        var data = new FeatureArchitecture();
        return check(device, D3D12_FEATURE_ARCHITECTURE, ref data, Marshal.SizeOf<FeatureArchitecture>()) >= 0
            && data.Uma != 0;
    }
}
