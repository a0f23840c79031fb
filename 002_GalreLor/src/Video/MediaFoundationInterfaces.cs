using System.Runtime.InteropServices;

namespace GalreLor.Video;

// COM interfaces of the Media Foundation sink writer and source reader (mfobjects.h,
// mfreadwrite.h). Every method keeps its vtable slot; the ones this client never calls are
// declared without parameters, only to hold their place, and must not be called.

[ComImport, Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFAttributes
{
    [PreserveSig] int GetItem();
    [PreserveSig] int GetItemType();
    [PreserveSig] int CompareItem();
    [PreserveSig] int Compare();
    [PreserveSig] int GetUINT32();
    [PreserveSig] int GetUINT64();
    [PreserveSig] int GetDouble();
    [PreserveSig] int GetGUID();
    [PreserveSig] int GetStringLength();
    [PreserveSig] int GetString();
    [PreserveSig] int GetAllocatedString();
    [PreserveSig] int GetBlobSize();
    [PreserveSig] int GetBlob();
    [PreserveSig] int GetAllocatedBlob();
    [PreserveSig] int GetUnknown();
    [PreserveSig] int SetItem();
    [PreserveSig] int DeleteItem();
    [PreserveSig] int DeleteAllItems();
    /// <summary>
    /// PreserveSig returns the HRESULT instead of throwing, so the caller must check for a negative
    /// result. This is the 19th slot after IUnknown's three. Removing or reordering any placeholder
    /// above would send this call to a different native method.
    /// </summary>
    [PreserveSig] int SetUINT32(ref Guid key, uint value);
    [PreserveSig] int SetUINT64();
    [PreserveSig] int SetDouble();
    [PreserveSig] int SetGUID();
    [PreserveSig] int SetString();
    [PreserveSig] int SetBlob();
    [PreserveSig] int SetUnknown();
    [PreserveSig] int LockStore();
    [PreserveSig] int UnlockStore();
    [PreserveSig] int GetCount();
    [PreserveSig] int GetItemByIndex();
    [PreserveSig] int CopyAllItems();
}

/// <summary>IMFAttributes' slots first, as COM interop needs them repeated in a derived interface.</summary>
[ComImport, Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaType
{
    [PreserveSig] int GetItem();
    [PreserveSig] int GetItemType();
    [PreserveSig] int CompareItem();
    [PreserveSig] int Compare();
    [PreserveSig] int GetUINT32();
    [PreserveSig] int GetUINT64();
    [PreserveSig] int GetDouble();
    [PreserveSig] int GetGUID(ref Guid key, out Guid value);
    [PreserveSig] int GetStringLength();
    [PreserveSig] int GetString();
    [PreserveSig] int GetAllocatedString();
    [PreserveSig] int GetBlobSize();
    [PreserveSig] int GetBlob();
    [PreserveSig] int GetAllocatedBlob();
    [PreserveSig] int GetUnknown();
    [PreserveSig] int SetItem();
    [PreserveSig] int DeleteItem();
    [PreserveSig] int DeleteAllItems();
    [PreserveSig] int SetUINT32(ref Guid key, uint value);
    [PreserveSig] int SetUINT64(ref Guid key, ulong value);
    [PreserveSig] int SetDouble();
    [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
    [PreserveSig] int SetString();
    [PreserveSig] int SetBlob();
    [PreserveSig] int SetUnknown();
    [PreserveSig] int LockStore();
    [PreserveSig] int UnlockStore();
    [PreserveSig] int GetCount();
    [PreserveSig] int GetItemByIndex();
    [PreserveSig] int CopyAllItems();

    /// <summary>
    /// IMFMediaType's own methods begin only after all 30 IMFAttributes slots, in header order.
    /// </summary>
    [PreserveSig] int GetMajorType();
    [PreserveSig] int IsCompressedFormat();
    [PreserveSig] int IsEqual();
    [PreserveSig] int GetRepresentation();
    [PreserveSig] int FreeRepresentation();
}

/// <summary>IMFAttributes' slots first, as in <see cref="IMFMediaType"/>.</summary>
[ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFSample
{
    [PreserveSig] int GetItem();
    [PreserveSig] int GetItemType();
    [PreserveSig] int CompareItem();
    [PreserveSig] int Compare();
    [PreserveSig] int GetUINT32();
    [PreserveSig] int GetUINT64(ref Guid key, out ulong value);
    [PreserveSig] int GetDouble();
    [PreserveSig] int GetGUID();
    [PreserveSig] int GetStringLength();
    [PreserveSig] int GetString();
    [PreserveSig] int GetAllocatedString();
    [PreserveSig] int GetBlobSize();
    [PreserveSig] int GetBlob();
    [PreserveSig] int GetAllocatedBlob();
    [PreserveSig] int GetUnknown();
    [PreserveSig] int SetItem();
    [PreserveSig] int DeleteItem();
    [PreserveSig] int DeleteAllItems();
    [PreserveSig] int SetUINT32();
    [PreserveSig] int SetUINT64(ref Guid key, ulong value);
    [PreserveSig] int SetDouble();
    [PreserveSig] int SetGUID();
    [PreserveSig] int SetString();
    [PreserveSig] int SetBlob();
    [PreserveSig] int SetUnknown();
    [PreserveSig] int LockStore();
    [PreserveSig] int UnlockStore();
    [PreserveSig] int GetCount();
    [PreserveSig] int GetItemByIndex();
    [PreserveSig] int CopyAllItems();

    /// <summary>
    /// IMFSample's own methods follow the 30 attribute slots. Their order must match the header, as
    /// above.
    /// </summary>
    [PreserveSig] int GetSampleFlags();
    [PreserveSig] int SetSampleFlags();
    [PreserveSig] int GetSampleTime();
    /// <summary>
    /// Media Foundation times are in 100-nanosecond units. For example, one frame at 30 fps lasts
    /// 10,000,000 / 30 = 333,333 units.
    /// </summary>
    [PreserveSig] int SetSampleTime(long sampleTime);
    [PreserveSig] int GetSampleDuration();
    [PreserveSig] int SetSampleDuration(long sampleDuration);
    [PreserveSig] int GetBufferCount();
    [PreserveSig] int GetBufferByIndex();
    [PreserveSig] int ConvertToContiguousBuffer();
    [PreserveSig] int AddBuffer(IMFMediaBuffer buffer);
    [PreserveSig] int RemoveBufferByIndex();
    [PreserveSig] int RemoveAllBuffers();
    [PreserveSig] int GetTotalLength();
    [PreserveSig] int CopyToBuffer();
}

/// <summary>
/// Not derived from IMFAttributes, so its slots start right after IUnknown.
/// </summary>
[ComImport, Guid("045fa593-8799-42b8-bc8d-8968c6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaBuffer
{
    /// <summary>
    /// The pointer is valid only until Unlock, and every successful Lock must be paired with an
    /// Unlock. maxLength is the capacity and currentLength the bytes holding data.
    /// </summary>
    [PreserveSig] int Lock(out nint buffer, out uint maxLength, out uint currentLength);
    [PreserveSig] int Unlock();
    [PreserveSig] int GetCurrentLength();
    /// <summary>
    /// The length must not exceed the maxLength that Lock reported.
    /// </summary>
    [PreserveSig] int SetCurrentLength(uint currentLength);
    [PreserveSig] int GetMaxLength();
}

[ComImport, Guid("3137f1cd-fe5e-4805-a5d8-fb477448cb3d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFSinkWriter
{
    /// <summary>
    /// Takes the encoded output type. SetInputMediaType then gives the uncompressed type fed in,
    /// and both must precede BeginWriting.
    /// </summary>
    [PreserveSig] int AddStream(IMFMediaType targetMediaType, out uint streamIndex);
    /// <summary>encodingParameters is an IMFAttributes pointer; 0 for none.</summary>
    [PreserveSig] int SetInputMediaType(uint streamIndex, IMFMediaType inputMediaType, nint encodingParameters);
    [PreserveSig] int BeginWriting();
    /// <summary>
    /// Valid only between BeginWriting and Finalize, with an index returned by AddStream.
    /// </summary>
    [PreserveSig] int WriteSample(uint streamIndex, IMFSample sample);
    [PreserveSig] int SendStreamTick();
    [PreserveSig] int PlaceMarker();
    [PreserveSig] int NotifyEndOfSegment();
    [PreserveSig] int Flush();
#pragma warning disable CS0465 // The native method is named Finalize.
    /// <summary>
    /// Completes the output. No sample may be written after it. As an interface method it does not
    /// override object.Finalize and is reached only through the vtable.
    /// </summary>
    [PreserveSig] int Finalize();
#pragma warning restore CS0465
    [PreserveSig] int GetServiceForStream();
    [PreserveSig] int GetStatistics();
}

[ComImport, Guid("70ae66f2-c809-4e4f-8915-bdcb406b7993"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFSourceReader
{
    [PreserveSig] int GetStreamSelection();
    [PreserveSig] int SetStreamSelection();
    [PreserveSig] int GetNativeMediaType();
    /// <summary>mediaType is an IMFMediaType pointer the caller releases.</summary>
    [PreserveSig] int GetCurrentMediaType(uint streamIndex, out nint mediaType);
    [PreserveSig] int SetCurrentMediaType();
    [PreserveSig] int SetCurrentPosition();
    /// <summary>sample is an IMFSample pointer, 0 when none came; the caller releases it.</summary>
    [PreserveSig] int ReadSample(uint streamIndex, uint controlFlags, out uint actualStreamIndex, out uint streamFlags, out long timestamp, out nint sample);
    [PreserveSig] int Flush();
    [PreserveSig] int GetServiceForStream();
    [PreserveSig] int GetPresentationAttribute();
}
