/*
 * Asks Media Foundation, once per process, whether any hardware HEVC video decoder is registered,
 * and caches the answer in a Lazy. Detect starts Media Foundation, enumerates the matching decoder
 * activation objects, releases each one, frees the array and shuts Media Foundation down again.
 * Any failure along the way counts as no support.
 */
using System.Runtime.InteropServices;

namespace EllaRa.App.Services;

/// <summary>
/// 这台机器能不能硬件解 H.265（HEVC）：问 Media Foundation 有没有注册 HEVC 的硬件视频解码器
/// （系统自带或「HEVC 视频扩展」装上的）。结果在进程里只探一次。探不出来一律当不能，
/// 服务端就给 H.264。
/// </summary>
public static class HevcSupport
{
    private const uint MfVersion = 0x00020070;
    private const uint MfStartupLite = 1;
    private const uint MftEnumFlagHardware = 0x04;
    private const uint MftEnumFlagSortAndFilter = 0x40;

    private static readonly Guid MftCategoryVideoDecoder = new("D6C02D4B-6833-45B4-971A-05A4B04BAB91");
    private static readonly Guid MfMediaTypeVideo = new("73646976-0000-0010-8000-00AA00389B71");
    private static readonly Guid MfVideoFormatHevc = new("43564548-0000-0010-8000-00AA00389B71");

    /// <summary>
    /// Sequential layout makes the struct match the two-GUID input type record that MFTEnumEx
    /// reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MftRegisterTypeInfo
    {
        public Guid MajorType;
        public Guid Subtype;
    }

    [DllImport("mfplat.dll")]
    private static extern int MFStartup(uint version, uint flags);

    [DllImport("mfplat.dll")]
    private static extern int MFShutdown();

    [DllImport("mfplat.dll")]
    private static extern int MFTEnumEx(Guid category, uint flags, in MftRegisterTypeInfo input, nint output,
        out nint activates, out uint count);

    /// <summary>
    /// ExecutionAndPublication makes concurrent first readers wait for a single Detect call instead
    /// of probing twice.
    /// </summary>
    private static readonly Lazy<bool> Probe = new(Detect, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>有 HEVC 硬件解码器。第一次取值时去探，之后用记下的结果。</summary>
    public static bool IsAvailable => Probe.Value;

    private static bool Detect()
    {
        try
        {
            // A negative HRESULT means failure. The shutdown in the finally is only reached after
            // startup has succeeded.
            if (MFStartup(MfVersion, MfStartupLite) < 0) return false;
            try
            {
                var input = new MftRegisterTypeInfo { MajorType = MfMediaTypeVideo, Subtype = MfVideoFormatHevc };
                if (MFTEnumEx(MftCategoryVideoDecoder, MftEnumFlagHardware | MftEnumFlagSortAndFilter, input, 0,
                        out var activates, out var count) < 0)
                {
                    return false;
                }
                try
                {
                    // Only the count is needed, so each activation pointer is read from the
                    // returned array and released.
                    for (var i = 0; i < count; i++)
                    {
                        var item = Marshal.ReadIntPtr(activates, i * IntPtr.Size);
                        if (item != 0) Marshal.Release(item);
                    }
                }
                finally
                {
                    if (activates != 0) Marshal.FreeCoTaskMem(activates);
                }
                DiagnosticLog.Write("video", $"HEVC 硬件解码器 {count} 个");
                return count > 0;
            }
            finally
            {
                // Pairs with the successful MFStartup above, including on the early return when
                // enumeration fails.
                MFShutdown();
            }
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException or COMException)
        {
            DiagnosticLog.Write("video", $"探不出 HEVC 解码能力：{error.GetType().Name}");
            return false;
        }
    }
}
