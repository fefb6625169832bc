/*
 * Picks the endpoint a call should use, preferring the communications default and falling back to
 * the console default, and tags NAudio WASAPI streams with the communications category. Tagging
 * reads NAudio's non-public audioClient field and that client's COM object by reflection. It then
 * asks for IAudioClient2 and calls SetClientProperties through a raw vtable slot. Every failure on
 * that path returns false and leaves the stream as it was; tagging has to happen before Init or
 * StartRecording.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace EllaRa.Platform.Windows;

/// <summary>通话用的音频端点：优先系统“默认通信设备”，没有再用默认设备；并把流标成通信类别（系统据此做闪避/回声消除）。</summary>
[SupportedOSPlatform("windows")]
public static class CallAudioDevices
{
    private const int CategoryCommunications = 3;   // AudioCategory_Communications
    private const int SetClientPropertiesSlot = 16; // IUnknown 3 + IAudioClient 12 + IsOffloadCapable 1
    /// <summary>
    /// Interface ID passed to QueryInterface below.
    /// </summary>
    private static readonly Guid AudioClient2 = new("726778CD-F60A-4eda-82DE-E47610CD78AA");

    /// <summary>
    /// Must match the native AudioClientProperties layout field for field: size, offload flag as a
    /// 32-bit BOOL, category, options.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ClientProperties
    {
        public uint Size;
        public int IsOffload;
        public int Category;
        public int Options;
    }

    public static MMDevice Default(DataFlow flow)
    {
        using var enumerator = new MMDeviceEnumerator();
        if (enumerator.HasDefaultAudioEndpoint(flow, Role.Communications))
            return enumerator.GetDefaultAudioEndpoint(flow, Role.Communications);
        if (enumerator.HasDefaultAudioEndpoint(flow, Role.Console))
            return enumerator.GetDefaultAudioEndpoint(flow, Role.Console);
        // Reached when neither role has an endpoint. The message names the microphone for capture
        // and the speaker otherwise.
        throw new InvalidOperationException(flow == DataFlow.Capture ? "没有找到可用的麦克风" : "没有找到可用的扬声器");
    }

    /// <summary>在 Init 之前调用：把播放流标成通信类别。做不到（旧系统/驱动）就照常播放。</summary>
    public static bool TryMarkCommunications(WasapiOut output) => TryMark(ClientOf(output));

    /// <summary>在 StartRecording 之前调用：把采集流标成通信类别。</summary>
    public static bool TryMarkCommunications(WasapiCapture capture) => TryMark(ClientOf(capture));

    // NAudio 不公开这两个对象内部的 AudioClient，只能按字段名取
    private static AudioClient? ClientOf(object stream) =>
        stream.GetType().GetField("audioClient", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(stream) as AudioClient;

    private static unsafe bool TryMark(AudioClient? client)
    {
        // If either field is absent, the lookup yields null and tagging returns false.
        var com = client is null ? null
            : typeof(AudioClient).GetField("audioClientInterface", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(client);
        if (com is null) return false;
        // Kept at 0 until acquired, so finally releases only what was actually obtained.
        nint unknown = 0, audioClient2 = 0;
        try
        {
            unknown = Marshal.GetIUnknownForObject(com);
            var iid = AudioClient2;
            if (Marshal.QueryInterface(unknown, in iid, out audioClient2) != 0 || audioClient2 == 0) return false;
            var properties = new ClientProperties
            {
                Size = (uint)sizeof(ClientProperties),
                Category = CategoryCommunications
            };
            // A COM pointer's first word is its vtable, and slot 16 is called directly with
            // stdcall.
            var vtable = *(nint**)audioClient2;
            var setClientProperties = (delegate* unmanaged[Stdcall]<nint, ClientProperties*, int>)vtable[SetClientPropertiesSlot];
            // A non-negative HRESULT is success.
            return setClientProperties(audioClient2, &properties) >= 0;
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or ArgumentException)
        {
            return false;
        }
        finally
        {
            if (audioClient2 != 0) Marshal.Release(audioClient2);
            if (unknown != 0) Marshal.Release(unknown);
        }
    }
}
