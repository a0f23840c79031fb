using System.Buffers.Binary;

namespace GalreLor.Core.Media;

/// <summary>
/// Reads display dimensions from a baseline/progressive JPEG without decoding pixels.
/// The type takes <see cref="ReadOnlySpan{T}"/>; it does not retain a caller buffer.
/// </summary>
public static class JpegImageInfo
{
    /// <summary>Attempts to read image dimensions from JPEG's SOI and frame header.</summary>
    public static bool TryReadSize(ReadOnlySpan<byte> jpeg, out int width, out int height)
    {
        width = 0;
        height = 0;
        // A file must start with the SOI marker FF D8 and have room for at least one more marker.
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8) return false;

        var offset = 2;
        while (offset + 4 <= jpeg.Length)
        {
            if (jpeg[offset] != 0xFF) return false;
            var marker = jpeg[offset + 1];
            // Repeated FF bytes are fill before a marker, so they are skipped one at a time.
            if (marker == 0xFF)
            {
                offset++;
                continue;
            }
            // TEM, RST0-7 and SOI have no length field, so only the two marker bytes are skipped.
            if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD8))
            {
                offset += 2;
                continue;
            }
            // At EOI or start of scan, no frame header has appeared, so the size cannot be found.
            if (marker == 0xD9 || marker == 0xDA) return false;

            var segmentLength = BinaryPrimitives.ReadUInt16BigEndian(jpeg.Slice(offset + 2, 2));
            // The length counts its own two bytes, so values under 2 are malformed.
            if (segmentLength < 2) return false;

            // C4, C8 and CC share the SOFn range but are DHT, JPG and DAC, not frame headers.
            var isSof = marker is >= 0xC0 and <= 0xCF
                && marker is not 0xC4 and not 0xC8 and not 0xCC;
            if (isSof)
            {
                // Height sits at offset+5 and width at offset+7, so 9 bytes are needed; a zero
                // height (height from DNL) is rejected.
                if (offset + 9 > jpeg.Length) return false;
                height = BinaryPrimitives.ReadUInt16BigEndian(jpeg.Slice(offset + 5, 2));
                width = BinaryPrimitives.ReadUInt16BigEndian(jpeg.Slice(offset + 7, 2));
                return width > 0 && height > 0;
            }
            offset += 2 + segmentLength;
        }
        return false;
    }
}
