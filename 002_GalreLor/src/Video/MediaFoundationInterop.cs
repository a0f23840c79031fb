/*
 * Declares the Media Foundation constants and native entry points that video code calls. These
 * cover attribute-key and media-type GUIDs, flag values, startup and shutdown, and creation of
 * media types, samples, memory buffers and attribute stores. They also cover opening a sink writer
 * or source reader from a file URL. Each call returns an HRESULT and hands back a COM pointer as
 * an IntPtr, so callers pass the result through Check and own the returned reference. Pack builds
 * the 64-bit values that paired attributes need.
 */
using System.Runtime.InteropServices;

namespace GalreLor.Video;

// P/Invoke bindings for the Media Foundation sink writer. Kept dependency-free: this is OS API,
// not a NuGet library.
internal static class MediaFoundationInterop
{
    internal const int MF_VERSION = 0x0002_0070;

    /// <summary>
    /// Attribute keys set by GUID on media types, attribute stores and samples; the values are
    /// fixed by Media Foundation and must match exactly.
    /// </summary>
    internal static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    internal static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    internal static readonly Guid MF_MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    internal static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    internal static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    internal static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    internal static readonly Guid MF_MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    internal static readonly Guid MF_MT_ALL_SAMPLES_INDEPENDENT = new("c9173739-5e56-461c-b713-46fb995cb95f");
    internal static readonly Guid MF_MT_AUDIO_NUM_CHANNELS = new("37e48bf5-645e-4c5b-89de-ada9e29b696a");
    internal static readonly Guid MF_MT_AUDIO_SAMPLES_PER_SECOND = new("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
    internal static readonly Guid MF_MT_AUDIO_AVG_BYTES_PER_SECOND = new("1aab75c8-cfef-451c-ab95-ac034b8e1731");
    internal static readonly Guid MF_MT_AUDIO_BLOCK_ALIGNMENT = new("322de230-9eeb-43bd-ab7a-ff412251541d");
    internal static readonly Guid MF_MT_AUDIO_BITS_PER_SAMPLE = new("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");
    internal static readonly Guid MF_READWRITE_DISABLE_CONVERTERS = new("98d5b065-1374-4847-8d5d-31520fee7156");
    internal static readonly Guid MF_SINK_WRITER_DISABLE_THROTTLING = new("08b845d8-2b74-4afe-9d53-be16d2d5ae4f");
    internal static readonly Guid MFSampleExtension_DecodeTimestamp = new("73a954d4-09e2-4861-befc-94bd97c08e6e");

    // Media types and sub-types.
    internal static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00AA00389B71");
    internal static readonly Guid MFMediaType_Audio = new("73647561-0000-0010-8000-00AA00389B71");
    internal static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00AA00389B71");
    internal static readonly Guid MFVideoFormat_RGB32 = new("00000016-0000-0010-8000-00AA00389B71");
    internal static readonly Guid MFAudioFormat_AAC = new("00001610-0000-0010-8000-00AA00389B71");
    internal static readonly Guid MFAudioFormat_PCM = new("00000001-0000-0010-8000-00AA00389B71");

    /// <summary>
    /// Flag bit tested in the stream flags a source reader returns; when it is set, the stream has
    /// no more samples.
    /// </summary>
    internal const uint SourceReaderEndOfStream = 0x2;

    /// <summary>
    /// Value for MF_MT_INTERLACE_MODE that marks frames as progressive.
    /// </summary>
    internal const uint InterlaceModeProgressive = 2;

    [DllImport("mfplat.dll")]
    internal static extern int MFStartup(int version, int flags);

    [DllImport("mfplat.dll")]
    internal static extern int MFShutdown();

    [DllImport("mfplat.dll")]
    internal static extern int MFCreateMediaType(out IntPtr ppMFType);

    [DllImport("mfplat.dll")]
    internal static extern int MFCreateSample(out IntPtr ppIMFSample);

    [DllImport("mfplat.dll")]
    internal static extern int MFCreateMemoryBuffer(int cbMaxLength, out IntPtr ppBuffer);

    [DllImport("mfplat.dll")]
    internal static extern int MFCreateAttributes(out IntPtr ppMFAttributes, uint cInitialSize);

    /// <summary>
    /// CharSet.Unicode marshals the path as a UTF-16 string, which these wide-character functions
    /// expect.
    /// </summary>
    [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode)]
    internal static extern int MFCreateSinkWriterFromURL(
        string pwszOutputURL,
        IntPtr pByteStream,
        IntPtr pAttributes,
        out IntPtr ppSinkWriter);

    [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode)]
    internal static extern int MFCreateSourceReaderFromURL(
        string pwszURL,
        IntPtr pAttributes,
        out IntPtr ppSourceReader);

    /// <summary>
    /// Puts high in the upper 32 bits and low in the lower 32, the layout used for frame size
    /// (width, height) and frame rate (numerator, denominator). The casts through uint stop a
    /// negative low value from sign-extending over the high half. Example: Pack(1920, 1080) = 1920
    /// &lt;&lt; 32 | 1080 = 0x0000078000000438.
    /// </summary>
    internal static ulong Pack(int high, int low) => (ulong)(uint)high << 32 | (uint)low;

    internal static void Check(int hr)
    {
        // Only negative HRESULTs are failures, so success codes such as S_FALSE (1) pass through;
        // a failure is raised as a .NET exception.
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
    }
}
