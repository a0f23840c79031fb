using System.Runtime.InteropServices;

namespace GalreLor.Audio;

// COM declarations of the DirectX Media Object API (mediaobj.h) and the property store
// (propsys.h) that the Voice Capture DSP is driven through. Methods this client never calls are
// declared without parameters, only to hold their vtable slot, and must not be called.

/// <summary>The DSP's output buffer, implemented by <see cref="DmoMediaBuffer"/>.</summary>
[ComImport, Guid("59eff8b9-938c-4a26-82f2-95cb84cdc837"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMediaBuffer
{
    void SetLength(uint length);
    void GetMaxLength(out uint maxLength);
    void GetBufferAndLength(out IntPtr buffer, out uint length);
}

[ComImport, Guid("d8ad0f58-5494-4102-97c5-ec798e59bcf4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMediaObject
{
    void GetStreamCount();
    void GetInputStreamInfo();
    void GetOutputStreamInfo();
    void GetInputType();
    void GetOutputType();
    void SetInputType();
    void SetOutputType(int outputStreamIndex, ref DmoMediaType mediaType, int flags);
    void GetInputCurrentType();
    void GetOutputCurrentType();
    void GetInputSizeInfo();
    void GetOutputSizeInfo();
    void GetInputMaxLatency();
    void SetInputMaxLatency();
    void Flush();
    void Discontinuity();
    void AllocateStreamingResources();
    void FreeStreamingResources();
    void GetInputStatus();
    void ProcessInput();
    /// <summary>Returns S_FALSE when no output was ready.</summary>
    [PreserveSig]
    int ProcessOutput(int flags, int outputBufferCount, [In, Out] DmoOutputDataBuffer[] outputBuffers, out int status);
    void Lock();
}

[ComImport, Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPropertyStore
{
    void GetCount();
    void GetAt();
    void GetValue();
    void SetValue(ref PropertyKey key, ref PropVariant value);
    void Commit();
}

/// <summary>DMO_MEDIA_TYPE; MoInitMediaType allocates the format block and MoFreeMediaType frees it.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct DmoMediaType
{
    public Guid MajorType;
    public Guid SubType;
    [MarshalAs(UnmanagedType.Bool)] public bool FixedSizeSamples;
    [MarshalAs(UnmanagedType.Bool)] public bool TemporalCompression;
    public int SampleSize;
    public Guid FormatType;
    public IntPtr Unknown;
    public int FormatSize;
    public IntPtr Format;
}

/// <summary>DMO_OUTPUT_DATA_BUFFER.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct DmoOutputDataBuffer
{
    [MarshalAs(UnmanagedType.Interface)] public IMediaBuffer Buffer;
    public uint Status;
    public long Timestamp;
    public long TimeLength;
}

/// <summary>WAVEFORMATEX, 18 bytes.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct WaveFormatEx
{
    public ushort FormatTag;
    public ushort Channels;
    public uint SamplesPerSecond;
    public uint AverageBytesPerSecond;
    public ushort BlockAlign;
    public ushort BitsPerSample;
    public ushort ExtraSize;
}
