using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace QuavoVex;

/// <summary>
/// Represents one complete file sent through the room media channel.
/// </summary>
/// <param name="TransferId">The sender-local transfer identifier.</param>
/// <param name="SenderName">The room display name of the sender.</param>
/// <param name="FileName">The bare target file name.</param>
/// <param name="TotalSize">The exact byte length declared by the sender.</param>
/// <param name="RequiresEndPacket">Whether a transfer-end packet with the SHA-256 integrity value follows.</param>
public sealed record FileTransferStart(
    long TransferId,
    string SenderName,
    string FileName,
    long TotalSize,
    bool RequiresEndPacket);

/// <summary>
/// Defines the binary framing of file-transfer packets.
/// </summary>
public static class FileTransferProtocol
{
    /// <summary>
    /// File-transfer marker octet.
    /// </summary>
    public const byte Marker = 0x04;

    /// <summary>
    /// File-transfer protocol version.
    /// </summary>
    public const byte Version = 0x01;

    /// <summary>
    /// Size in bytes of one data chunk inside a transfer.
    /// </summary>
    public const int ChunkSize = 64 * 1024;

    /// <summary>
    /// Maximum total file length accepted by the protocol.
    /// </summary>
    public const long MaximumFileSize = 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// Maximum sender display-name length in UTF-8 bytes.
    /// </summary>
    public const int MaximumSenderNameBytes = 512;

    /// <summary>
    /// Maximum file-name length in UTF-8 bytes.
    /// </summary>
    public const int MaximumFileNameBytes = 1024;

    /// <summary>
    /// Minimum length of chunk and cancel packets.
    /// </summary>
    public const int TransferHeaderLength = 10;

    /// <summary>
    /// Fixed length of a transfer-end packet.
    /// </summary>
    public const int EndPacketLength = 42;

    /// <summary>
    /// Strict decoding makes malformed UTF-8 throw instead of being silently replaced, so names
    /// never round-trip as different text; no byte order mark is emitted.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    /// <summary>
    /// Builds an announcement that starts a file transfer.
    /// </summary>
    /// <param name="transferId">The sender-local transfer identifier.</param>
    /// <param name="senderName">The room display name.</param>
    /// <param name="fileName">The bare file name.</param>
    /// <param name="totalSize">The declared file length in bytes.</param>
    /// <returns>The complete File_Transfer_Start packet.</returns>
    public static byte[] CreateStart(
        long transferId,
        string senderName,
        string fileName,
        long totalSize)
    {
        // Zero is reserved as the "no identifier" value: TryGetTransferId reports zero as failure
        // and TryParseStart rejects it.
        ArgumentOutOfRangeException.ThrowIfZero(transferId);

        // Zero is a valid size, so an empty file can still be announced; only negative or above-2
        // GiB sizes fail.
        if (totalSize < 0 || totalSize > MaximumFileSize)
        {
            throw new ArgumentOutOfRangeException(nameof(totalSize));
        }

        byte[] senderNameBytes = StrictUtf8.GetBytes(senderName);
        byte[] fileNameBytes = StrictUtf8.GetBytes(fileName);

        if (senderNameBytes.Length > MaximumSenderNameBytes)
        {
            throw new InvalidDataException("The sender name is too long.");
        }

        // An empty file name is rejected here, while an empty sender name is allowed.
        if (fileNameBytes.Length is 0 || fileNameBytes.Length > MaximumFileNameBytes)
        {
            throw new InvalidDataException("The file name is empty or too long.");
        }

        // Layout: marker and command (2), transfer id (8), sender length prefix and bytes, file
        // name length prefix and bytes, total size (8), end-packet flag (1). For sender "Al" and
        // file "a.txt" that is 10 + 4 + 7 + 9 = 30 bytes.
        byte[] packet = new byte[
            2 + sizeof(long) +
            2 + senderNameBytes.Length +
            2 + fileNameBytes.Length +
            sizeof(long) + 1];

        int position = 0;
        packet[position++] = Marker;
        packet[position++] = (byte)FileTransferCommand.Start;
        BinaryPrimitives.WriteInt64LittleEndian(packet.AsSpan(position, sizeof(long)), transferId);
        position += sizeof(long);
        WriteUtf8(packet, ref position, senderNameBytes);
        WriteUtf8(packet, ref position, fileNameBytes);
        BinaryPrimitives.WriteInt64LittleEndian(packet.AsSpan(position, sizeof(long)), totalSize);
        position += sizeof(long);
        // Starts built here always ask for an end packet; the parser also accepts a start without
        // this trailing octet.
        packet[position] = 0x01;

        return packet;
    }

    /// <summary>
    /// Builds a data chunk for an active transfer.
    /// </summary>
    /// <param name="transferId">The sender-local transfer identifier.</param>
    /// <param name="data">One to 64 KiB bytes read from the file.</param>
    /// <returns>The complete File_Transfer_Chunk packet.</returns>
    public static byte[] CreateChunk(long transferId, ReadOnlySpan<byte> data)
    {
        ArgumentOutOfRangeException.ThrowIfZero(transferId);

        // An empty chunk is refused, so every chunk carries at least one data byte; a full chunk
        // packet is 10 + 65536 = 65546 bytes.
        if (data.IsEmpty || data.Length > ChunkSize)
        {
            throw new ArgumentOutOfRangeException(nameof(data));
        }

        byte[] packet = new byte[TransferHeaderLength + data.Length];
        packet[0] = Marker;
        // Chunk, end and cancel all share the 10-byte header of marker, command and little-endian
        // transfer id at offset 2, which TryGetTransferId relies on.
        packet[1] = (byte)FileTransferCommand.Chunk;
        BinaryPrimitives.WriteInt64LittleEndian(packet.AsSpan(2, sizeof(long)), transferId);
        data.CopyTo(packet.AsSpan(TransferHeaderLength));

        return packet;
    }

    /// <summary>
    /// Builds a transfer-end packet containing the SHA-256 of the streamed bytes.
    /// </summary>
    /// <param name="transferId">The sender-local transfer identifier.</param>
    /// <param name="sha256">The 32-byte SHA-256 digest.</param>
    /// <returns>The fixed 42-byte File_Transfer_End packet.</returns>
    public static byte[] CreateEnd(long transferId, ReadOnlySpan<byte> sha256)
    {
        ArgumentOutOfRangeException.ThrowIfZero(transferId);

        if (sha256.Length != SHA256.HashSizeInBytes)
        {
            throw new ArgumentException("A SHA-256 value must contain 32 bytes.", nameof(sha256));
        }

        // 10 header bytes plus the 32-byte digest give the fixed 42-byte length.
        byte[] packet = new byte[EndPacketLength];
        packet[0] = Marker;
        packet[1] = (byte)FileTransferCommand.End;
        BinaryPrimitives.WriteInt64LittleEndian(packet.AsSpan(2, sizeof(long)), transferId);
        sha256.CopyTo(packet.AsSpan(TransferHeaderLength));

        return packet;
    }

    /// <summary>
    /// Builds a cancellation packet.
    /// </summary>
    /// <param name="transferId">The sender-local transfer identifier.</param>
    /// <returns>The complete File_Transfer_Cancel packet.</returns>
    public static byte[] CreateCancel(long transferId)
    {
        ArgumentOutOfRangeException.ThrowIfZero(transferId);

        byte[] packet = new byte[TransferHeaderLength];
        packet[0] = Marker;
        packet[1] = (byte)FileTransferCommand.Cancel;
        BinaryPrimitives.WriteInt64LittleEndian(packet.AsSpan(2, sizeof(long)), transferId);

        return packet;
    }

    /// <summary>
    /// Reads the command octet from a file-transfer payload.
    /// </summary>
    /// <param name="packet">The complete packet.</param>
    /// <param name="command">The recognized command when the method succeeds.</param>
    /// <returns>True when the packet belongs to this protocol.</returns>
    public static bool TryGetCommand(ReadOnlySpan<byte> packet, out FileTransferCommand command)
    {
        // The out value must be assigned even on failure; Start is only a placeholder and is
        // meaningless when false is returned.
        command = FileTransferCommand.Start;

        if (packet.Length < 2 || packet[0] != Marker)
        {
            return false;
        }

        // Any octet can be cast to the enum, so the pattern below is what limits the result to the
        // four known commands.
        command = (FileTransferCommand)packet[1];
        return command is FileTransferCommand.Start
            or FileTransferCommand.Chunk
            or FileTransferCommand.End
            or FileTransferCommand.Cancel;
    }

    /// <summary>
    /// Extracts the transfer identifier from chunk, end, or cancel packets.
    /// </summary>
    /// <param name="packet">The complete packet.</param>
    /// <param name="transferId">The extracted identifier when the method succeeds.</param>
    /// <returns>True when the packet has the common transfer header.</returns>
    public static bool TryGetTransferId(ReadOnlySpan<byte> packet, out long transferId)
    {
        transferId = 0;

        // Only the shared header is checked; the command octet is not, so callers decide which
        // commands this applies to. A start packet also has its id at offset 2.
        if (packet.Length < TransferHeaderLength || packet[0] != Marker)
        {
            return false;
        }

        transferId = BinaryPrimitives.ReadInt64LittleEndian(packet.Slice(2, sizeof(long)));
        return transferId is not 0;
    }

    /// <summary>
    /// Parses a File_Transfer_Start packet.
    /// </summary>
    /// <param name="packet">The complete packet.</param>
    /// <param name="start">The parsed transfer when the method succeeds.</param>
    /// <returns>True if every field is valid and no unexpected length remains.</returns>
    public static bool TryParseStart(ReadOnlySpan<byte> packet, out FileTransferStart start)
    {
        start = null!;

        if (!TryGetCommand(packet, out FileTransferCommand command) || command != FileTransferCommand.Start)
        {
            return false;
        }

        int position = 2;

        // Fields are read in the same order CreateStart writes them, and each read advances
        // position only when it succeeds, so the first failure stops the chain.
        if (!TryReadInt64(packet, ref position, out long transferId) ||
            transferId is 0 ||
            !TryReadUtf8(packet, ref position, MaximumSenderNameBytes, out string senderName) ||
            !TryReadUtf8(packet, ref position, MaximumFileNameBytes, out string fileName) ||
            string.IsNullOrWhiteSpace(fileName) ||
            !TryReadInt64(packet, ref position, out long totalSize) ||
            totalSize is < 0 or > MaximumFileSize)
        {
            return false;
        }

        bool requiresEndPacket;

        // After the size there must be either nothing or exactly one 0x01 octet; any other
        // trailing byte or extra length makes the packet invalid.
        if (position == packet.Length)
        {
            requiresEndPacket = false;
        }
        else if (packet.Length - position == 1 && packet[position] == 0x01)
        {
            requiresEndPacket = true;
        }
        else
        {
            return false;
        }

        start = new FileTransferStart(transferId, senderName, fileName, totalSize, requiresEndPacket);
        return true;
    }

    private static void WriteUtf8(byte[] packet, ref int position, byte[] value)
    {
        // The checked cast throws OverflowException above 65535 bytes; the callers' limits of 512
        // and 1024 keep lengths far below that.
        BinaryPrimitives.WriteUInt16LittleEndian(
            packet.AsSpan(position, sizeof(ushort)),
            checked((ushort)value.Length));
        position += sizeof(ushort);
        value.CopyTo(packet.AsSpan(position));
        position += value.Length;
    }

    private static bool TryReadInt64(ReadOnlySpan<byte> packet, ref int position, out long value)
    {
        value = 0;

        // The subtraction form avoids int overflow that position + 8 could cause.
        if (position < 0 || packet.Length - position < sizeof(long))
        {
            return false;
        }

        value = BinaryPrimitives.ReadInt64LittleEndian(packet.Slice(position, sizeof(long)));
        position += sizeof(long);
        return true;
    }

    private static bool TryReadUtf8(
        ReadOnlySpan<byte> packet,
        ref int position,
        int maximumByteLength,
        out string value)
    {
        value = string.Empty;

        if (position < 0 || packet.Length - position < sizeof(ushort))
        {
            return false;
        }

        ushort length = BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(position, sizeof(ushort)));
        position += sizeof(ushort);

        // The length is checked against both the field limit and the remaining bytes before
        // slicing, so a forged prefix can never read past the packet.
        if (length > maximumByteLength || packet.Length - position < length)
        {
            return false;
        }

        try
        {
            value = StrictUtf8.GetString(packet.Slice(position, length));
        }
        catch (DecoderFallbackException)
        {
            return false;
        }

        // Position moves on only after a successful decode, so a failure leaves it pointing after
        // the length prefix.
        position += length;
        return true;
    }
}
