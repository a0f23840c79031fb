/*
 * Wraps the Windows Voice Capture DSP as an echo canceller that yields processed microphone audio.
 * TryCreate creates the DMO through COM and sets source mode, single-channel echo cancellation and
 * the device pair through its property store. It then fixes the output type to the wire format and
 * allocates streaming resources; any failure releases the COM object and returns a message instead
 * of throwing. ReadProcessed pulls output into one reused media buffer on the creating thread, and
 * Dispose frees the resources. VoiceCaptureInterop, PropertyKey and PropVariant supply the
 * identifiers and native layouts these calls use.
 */
using System.Runtime.InteropServices;
using GalreLor.Core.Audio;

namespace GalreLor.Audio;

/// <summary>
/// The Windows Voice Capture DSP: a single-channel acoustic echo canceller that removes the
/// connection's own playback from the microphone.
/// </summary>
internal sealed class VoiceCaptureEchoCanceller : IAcousticEchoCanceller
{
    /// <summary>
    /// One read returns at most this much audio; for a format of 16,000 mono 16-bit samples per
    /// second, 100 ms is 3,200 bytes or 1,600 samples.
    /// </summary>
    private const int ReadBufferMilliseconds = 100;

    private readonly IMediaObject mediaObject;
    private readonly DmoMediaBuffer mediaBuffer;
    private readonly DmoOutputDataBuffer[] outputBuffers;
    private readonly short[] samples;
    /// <summary>
    /// ReadProcessed compares the calling thread against this and throws from any other thread.
    /// </summary>
    private readonly int ownerThreadId;
    /// <summary>
    /// Stays false until a read returns samples, so Health reports Unknown rather than Healthy for
    /// a DSP that has produced nothing.
    /// </summary>
    private bool receivedAudio;
    private bool disposed;

    public AudioFormat Format => AudioFormat.Wire;

    public EchoCancellerHealth Health => receivedAudio ? EchoCancellerHealth.Healthy : EchoCancellerHealth.Unknown;

    private VoiceCaptureEchoCanceller(IMediaObject mediaObject)
    {
        this.mediaObject = mediaObject;
        ownerThreadId = Environment.CurrentManagedThreadId;

        var bufferSize = AudioFormat.Wire.BytesForDuration(ReadBufferMilliseconds);
        mediaBuffer = new DmoMediaBuffer(bufferSize);
        samples = new short[bufferSize / 2];
        outputBuffers =
        [
            new DmoOutputDataBuffer { Buffer = mediaBuffer }
        ];
    }

    internal static bool TryCreate(
        int microphoneIndex,
        int speakerIndex,
        out VoiceCaptureEchoCanceller? canceller,
        out string? error)
    {
        canceller = null;
        error = null;

        object? instance = null;
        // Raw pointer from CoCreateInstance; the runtime wrapper made from it holds its own
        // reference, so finally releases this one on every path.
        var unknown = IntPtr.Zero;

        try
        {
            var clsid = VoiceCaptureInterop.CLSID_CWMAudioAEC;
            var iid = typeof(IMediaObject).GUID;
            var hr = VoiceCaptureInterop.CoCreateInstance(ref clsid, IntPtr.Zero, VoiceCaptureInterop.CLSCTX_INPROC_SERVER, ref iid, out unknown);
            if (hr < 0)
            {
                error = $"The Windows Voice Capture DSP is not available (0x{hr:X8}).";
                return false;
            }

            instance = Marshal.GetTypedObjectForIUnknown(unknown, typeof(IMediaObject));
            if (instance is not IMediaObject mediaObject || instance is not IPropertyStore propertyStore)
            {
                error = "The Voice Capture DSP does not expose the expected COM interfaces.";
                return false;
            }

            // Source mode has the DSP read the devices itself, which is why ReadProcessed only
            // calls ProcessOutput and never supplies input.
            SetProperty(propertyStore, VoiceCaptureInterop.SourceMode, PropVariant.FromBoolean(true));
            SetProperty(propertyStore, VoiceCaptureInterop.SystemMode, PropVariant.FromInt32(VoiceCaptureInterop.SystemModeSingleChannelAec));

            SetProperty(
                propertyStore,
                VoiceCaptureInterop.DeviceIndexes,
                PropVariant.FromInt32(VoiceCaptureInterop.BuildDeviceIndexes(speakerIndex, microphoneIndex)));

            // Properties are set first, so modes and devices are in place before the output type
            // is set and resources are allocated.
            SetOutputFormat(mediaObject);
            mediaObject.AllocateStreamingResources();

            canceller = new VoiceCaptureEchoCanceller(mediaObject);
            return true;
        }
        catch (COMException exception)
        {
            error = $"The Voice Capture DSP could not be started (0x{exception.HResult:X8}: {exception.Message})";
            return false;
        }
        catch (Exception exception)
        {
            error = $"The Voice Capture DSP could not be started: {exception.Message}";
            return false;
        }
        finally
        {
            if (unknown != IntPtr.Zero)
            {
                Marshal.Release(unknown);
            }

            // canceller is assigned only on success, so null here marks a failure path and the
            // wrapper is fully released; on success the new object owns it.
            if (canceller is null && instance is not null)
            {
                Marshal.FinalReleaseComObject(instance);
            }
        }
    }

    private static void SetProperty(IPropertyStore store, PropertyKey key, PropVariant value)
    {
        var marshalledKey = key;
        var marshalledValue = value;
        store.SetValue(ref marshalledKey, ref marshalledValue);
    }

    /// <summary>
    /// The DMO must produce the exact wire format.
    /// </summary>
    private static void SetOutputFormat(IMediaObject dmo)
    {
        var format = AudioFormat.Wire;
        var mediaType = default(DmoMediaType);
        Marshal.ThrowExceptionForHR(VoiceCaptureInterop.MoInitMediaType(ref mediaType, Marshal.SizeOf<WaveFormatEx>()));

        try
        {
            mediaType.MajorType = VoiceCaptureInterop.MEDIATYPE_Audio;
            mediaType.SubType = VoiceCaptureInterop.MEDIASUBTYPE_PCM;
            mediaType.FormatType = VoiceCaptureInterop.FORMAT_WaveFormatEx;
            mediaType.FixedSizeSamples = true;
            mediaType.TemporalCompression = false;
            mediaType.SampleSize = 0;

            // The last argument is false because the freshly allocated block holds no earlier
            // structure to free. BlockAlign is channels times bytes per sample, for example 1 × 2
            // = 2 for mono 16-bit.
            Marshal.StructureToPtr(
                new WaveFormatEx
                {
                    FormatTag = 1,
                    Channels = (ushort)format.Channels,
                    SamplesPerSecond = (uint)format.SampleRate,
                    AverageBytesPerSecond = (uint)format.BytesPerSecond,
                    BlockAlign = (ushort)(format.Channels * format.BytesPerSample),
                    BitsPerSample = (ushort)format.BitsPerSample,
                    ExtraSize = 0
                },
                mediaType.Format,
                false);

            dmo.SetOutputType(0, ref mediaType, 0);
        }
        finally
        {
            // Frees the format block allocated by MoInitMediaType even when SetOutputType throws.
            VoiceCaptureInterop.MoFreeMediaType(ref mediaType);
        }
    }

    public ReadOnlySpan<short> ReadProcessed()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (Environment.CurrentManagedThreadId != ownerThreadId)
        {
            throw new InvalidOperationException("The Voice Capture DSP must be used from the thread that created it.");
        }

        // Clearing length and status before each call keeps a previous read's length or flags from
        // being taken as new output.
        mediaBuffer.SetLength(0);
        outputBuffers[0].Status = 0;

        var hr = mediaObject.ProcessOutput(0, 1, outputBuffers, out _);
        if (hr < 0)
        {
            Marshal.ThrowExceptionForHR(hr);
        }

        var filled = mediaBuffer.FilledLength;
        if (hr == VoiceCaptureInterop.S_FALSE || filled == 0)
        {
            return ReadOnlySpan<short>.Empty;
        }

        mediaBuffer.CopyTo(samples);
        receivedAudio = true;
        // FilledLength is in bytes, so 3,200 bytes give 1,600 samples. The span points into the
        // reused array and is overwritten by the next call, so callers must consume or copy it
        // first.
        return samples.AsSpan(0, filled / 2);
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        // A COM error here is ignored so the object is still released and the buffer disposed.
        try
        {
            mediaObject.FreeStreamingResources();
        }
        catch (COMException)
        {
        }

        Marshal.FinalReleaseComObject(mediaObject);
        mediaBuffer.Dispose();
    }
}

internal static class VoiceCaptureInterop
{
    /// <summary>CLSID_VoiceCaptureDSP</summary>
    internal static readonly Guid CLSID_CWMAudioAEC = new("745057C7-F353-4F2D-A7EE-58434477730E");

    private static readonly Guid AecPropertySet = new("6F52C567-0360-4BD2-9617-CCBF1421C939");

    internal static readonly Guid MEDIATYPE_Audio = new("73647561-0000-0010-8000-00AA00389B71");
    internal static readonly Guid MEDIASUBTYPE_PCM = new("00000001-0000-0010-8000-00AA00389B71");
    internal static readonly Guid FORMAT_WaveFormatEx = new("05589F81-C356-11CE-BF01-00AA0055595A");

    /// <summary>
    /// Property identifiers are offsets from this base: SystemMode is 2, SourceMode 3,
    /// DeviceIndexes 4, EchoLength 7 and NoiseFill 13.
    /// </summary>
    private const int PidFirstUsable = 2;

    /// <summary>
    /// Single-channel acoustic echo cancellation, the mode that cancels the playback that is
    /// looped into the microphone.
    /// </summary>
    internal const int SystemModeSingleChannelAec = 0;

    /// <summary>
    /// With both indexes at -1, BuildDeviceIndexes gives (-1 &lt;&lt; 16) + 0xFFFF = 0xFFFFFFFF,
    /// which is -1; speaker 1 and microphone 2 give 0x00010002. The mask keeps a negative
    /// microphone index out of the speaker word.
    /// </summary>
    internal const int DefaultDeviceIndex = -1;

    internal const uint DMO_OUTPUT_DATA_BUFFERF_INCOMPLETE = 0x01000000;
    /// <summary>
    /// A success code distinct from S_OK; ReadProcessed treats it as no output being ready.
    /// </summary>
    internal const int S_FALSE = 1;
    internal const uint CLSCTX_INPROC_SERVER = 0x1;

    internal static PropertyKey SystemMode => new(AecPropertySet, PidFirstUsable);

    internal static PropertyKey SourceMode => new(AecPropertySet, PidFirstUsable + 1);

    internal static PropertyKey DeviceIndexes => new(AecPropertySet, PidFirstUsable + 2);

    internal static PropertyKey FeatureMode => new(AecPropertySet, PidFirstUsable + 3);

    internal static PropertyKey EchoLength => new(AecPropertySet, PidFirstUsable + 5);

    internal static PropertyKey NoiseSuppression => new(AecPropertySet, PidFirstUsable + 6);

    internal static PropertyKey AutomaticGainControl => new(AecPropertySet, PidFirstUsable + 7);

    internal static PropertyKey EchoSuppression => new(AecPropertySet, PidFirstUsable + 8);

    internal static PropertyKey CenterClip => new(AecPropertySet, PidFirstUsable + 10);

    internal static PropertyKey NoiseFill => new(AecPropertySet, PidFirstUsable + 11);

    /// <summary>
    /// The loudspeaker occupies the upper word and the microphone the lower
    /// word. Index -1 means the default device.
    /// </summary>
    internal static int BuildDeviceIndexes(int speakerIndex, int microphoneIndex) => (speakerIndex << 16) + (0xFFFF & microphoneIndex);

    /// <summary>
    /// These return HRESULTs instead of throwing; SetOutputFormat checks MoInitMediaType with
    /// ThrowExceptionForHR.
    /// </summary>
    [DllImport("msdmo.dll")]
    internal static extern int MoInitMediaType(ref DmoMediaType pmt, int cbFormat);

    [DllImport("msdmo.dll")]
    internal static extern int MoFreeMediaType(ref DmoMediaType pmt);

    [DllImport("ole32.dll")]
    internal static extern int CoCreateInstance(ref Guid rclsid, IntPtr pUnkOuter, uint dwClsContext, ref Guid riid, out IntPtr ppv);
}

/// <summary>
/// Pack = 4 gives the native 20-byte key: a 16-byte format GUID followed by a 32-bit property id.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct PropertyKey(Guid formatId, int propertyId)
{
    public Guid FormatId = formatId;
    public int PropertyId = propertyId;
}

/// <summary>A PROPVARIANT. The required members all have a 32-bit payload.</summary>
internal struct PropVariant
{
    /// <summary>
    /// For VT_BOOL, true is stored as -1 with all bits set, as FromBoolean does.
    /// </summary>
    private const ushort VT_I4 = 3;
    private const ushort VT_BOOL = 11;

    public ushort Vt;

    public ushort Reserved1;

    public ushort Reserved2;

    public ushort Reserved3;

    /// <summary>
    /// The 32-bit payload fills the start of the union; with UnionPadding the structure is 24 bytes
    /// in a 64-bit process and 16 in a 32-bit one, the native PROPVARIANT sizes.
    /// </summary>
    public nint Value;

    public nint UnionPadding;

    public static PropVariant FromInt32(int value) => new() { Vt = VT_I4, Value = value };

    public static PropVariant FromBoolean(bool value) => new() { Vt = VT_BOOL, Value = value ? -1 : 0 };
}
