/*
 * Wraps one fixed-size block of COM task memory that a caller fills and then marks as used with
 * SetLength. CopyTo reads the filled bytes back as 16-bit samples. Dispose frees the block.
 */
using System.Runtime.InteropServices;

namespace GalreLor.Audio;

internal sealed class DmoMediaBuffer : IMediaBuffer, IDisposable
{
    private readonly uint maxLength;
    private IntPtr buffer;
    private uint length;

    public DmoMediaBuffer(int maxLengthBytes)
    {
        maxLength = (uint)maxLengthBytes;
        // The block is never resized, so maxLength stays the limit for every SetLength call.
        buffer = Marshal.AllocCoTaskMem(maxLengthBytes);
    }

    public int FilledLength => (int)length;

    public void SetLength(uint newLength)
    {
        if (newLength > maxLength)
            throw new ArgumentOutOfRangeException(nameof(newLength));
        length = newLength;
    }

    public void GetMaxLength(out uint pcbMaxLength) => pcbMaxLength = maxLength;

    public void GetBufferAndLength(out IntPtr ppBuffer, out uint pcbLength)
    {
        ppBuffer = buffer;
        pcbLength = length;
    }

    public void CopyTo(short[] destination)
    {
        // length counts bytes, so it is halved to get 16-bit samples, and an odd trailing byte is
        // dropped. For example, 3200 bytes become 1600 shorts, which destination must be able to
        // hold.
        Marshal.Copy(buffer, destination, 0, (int)length / 2);
    }

    public void Dispose()
    {
        // Freeing resets the pointer to zero, so a second Dispose does nothing.
        if (buffer == IntPtr.Zero) return;
        Marshal.FreeCoTaskMem(buffer);
        buffer = IntPtr.Zero;
    }
}
