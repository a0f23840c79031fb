/*
 * Bindings for capturing one process tree's audio output. ActivateAudioInterfaceAsync receives the
 * process-loopback device path, activation parameters wrapped in a blob PROPVARIANT, and a
 * completion handler. GetActivateResult on the finished operation yields an IAudioClient, whose
 * GetService supplies the IAudioCaptureClient that reads packets. The constants hold the numeric
 * values the native API expects.
 */
using System.Runtime.InteropServices;

namespace GalreLor.Audio;

/// <summary>
/// Raw Windows interop used by process-scoped loopback capture.
/// NAudio exposes endpoint loopback, but driving an activated process-loopback
/// AUDCLIENT_ACTIVATION_PARAMS client requires hand-rolled COM bindings.
/// </summary>
internal static class ProcessLoopbackInterop
{
    /// <summary>
    /// Passed as the device path in place of an endpoint ID; it names the virtual device that
    /// accepts process-loopback activation.
    /// </summary>
    internal const string VirtualAudioDeviceProcessLoopback = @"VAD\Process_Loopback";

    internal const int AUDCLNT_SHAREMODE_SHARED = 0;
    /// <summary>
    /// Stream flags are bit masks combined with OR; for example LOOPBACK with EVENTCALLBACK gives
    /// 0x60000.
    /// </summary>
    internal const uint AUDCLNT_STREAMFLAGS_LOOPBACK = 0x20000;
    internal const uint AUDCLNT_STREAMFLAGS_EVENTCALLBACK = 0x40000;
    internal const uint AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY = 0x08000000;
    internal const uint AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM = 0x80000000;
    internal const uint AUDCLNT_BUFFERFLAGS_SILENT = 0x2;
    internal const int AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK = 1;
    /// <summary>
    /// 0 captures the target process and its children, 1 captures everything except that tree.
    /// </summary>
    internal const int PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE = 0;
    internal const int PROCESS_LOOPBACK_MODE_EXCLUDE_TARGET_PROCESS_TREE = 1;
    internal const ushort VT_BLOB = 65;
    internal const ushort WAVE_FORMAT_PCM = 1;

    internal static readonly Guid IID_IAudioClient = new("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2");
    internal static readonly Guid IID_IAudioCaptureClient = new("C8ADBD64-E71E-48A0-A4DE-185C395CD317");

    /// <summary>
    /// PreserveSig = false turns a failing HRESULT into an exception, so a normal return means
    /// activation was started, not that it finished.
    /// </summary>
    [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
    internal static extern void ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        [In] ref Guid riid,
        IntPtr activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler,
        out IActivateAudioInterfaceAsyncOperation activationOperation);

    [StructLayout(LayoutKind.Sequential)]
    internal struct AudioClientActivationParams
    {
        public int ActivationType;
        public uint TargetProcessId;
        public int ProcessLoopbackMode;
    }

    /// <summary>
    /// A PROPVARIANT header with VT_BLOB, followed by BlobSize bytes at BlobData, such as an
    /// AudioClientActivationParams.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PropVariantBlob
    {
        public ushort Vt;
        public ushort Reserved1;
        public ushort Reserved2;
        public ushort Reserved3;
        public uint BlobSize;
        public IntPtr BlobData;
    }

    /// <summary>
    /// Pack = 2 keeps the native 18-byte layout (2+2+4+4+2+2+2); default packing would pad it to
    /// 20.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    internal struct LoopbackWaveFormat
    {
        public ushort FormatTag;
        public ushort Channels;
        public uint SamplesPerSec;
        public uint AvgBytesPerSec;
        public ushort BlockAlign;
        public ushort BitsPerSample;
        public ushort Size;
    }

    /// <summary>
    /// COM methods are called by vtable slot, so declaration order must match the native interface
    /// exactly; reordering or removing a method calls the wrong native one.
    /// </summary>
    [ComImport]
    [Guid("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAudioClient
    {
        void Initialize(
            int shareMode,
            uint streamFlags,
            long bufferDuration,
            long periodicity,
            [In] ref LoopbackWaveFormat format,
            IntPtr audioSessionGuid);

        void GetBufferSize(out uint bufferFrameCount);
        void GetStreamLatency(out long latency);
        void GetCurrentPadding(out uint paddingFrameCount);

        /// <summary>
        /// Returns the raw HRESULT so that success codes other than S_OK and format rejections
        /// arrive as values rather than exceptions.
        /// </summary>
        [PreserveSig]
        int IsFormatSupported(
            int shareMode,
            IntPtr format,
            out IntPtr closestMatch);

        void GetMixFormat(out IntPtr deviceFormat);
        void GetDevicePeriod(out long defaultDevicePeriod, out long minimumDevicePeriod);
        void Start();
        void Stop();
        void Reset();
        void SetEventHandle(IntPtr eventHandle);

        void GetService(
            [In] ref Guid riid,
            [MarshalAs(UnmanagedType.IUnknown)] out object service);
    }

    [ComImport]
    [Guid("C8ADBD64-E71E-48A0-A4DE-185C395CD317")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAudioCaptureClient
    {
        void GetBuffer(
            out IntPtr data,
            out uint framesToRead,
            out uint flags,
            out ulong devicePosition,
            out ulong qpcPosition);

        void ReleaseBuffer(uint framesRead);
        void GetNextPacketSize(out uint framesInNextPacket);
    }

    [ComImport]
    [Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IActivateAudioInterfaceAsyncOperation
    {
        /// <summary>
        /// activateResult is the outcome of the activation itself; this call can succeed while it
        /// holds a failing HRESULT, so both need checking.
        /// </summary>
        void GetActivateResult(
            out int activateResult,
            [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
    }

    [ComImport]
    [Guid("41D949AB-9862-444A-80F6-C261334DA5EB")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IActivateAudioInterfaceCompletionHandler
    {
        void ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation);
    }
}
