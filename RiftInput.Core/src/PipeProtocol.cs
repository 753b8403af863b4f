/*
 * Frames each SpeechMessage as a 4-byte little-endian length followed by UTF-8 JSON. Both sides
 * enforce the same 1,000,000-byte limit.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace RiftInput.Core;

/// <summary>助手与语音进程之间的一帧；Audio 为请求的 PCM16 字节。</summary>
public sealed record SpeechMessage(
    string Id,
    string Kind,
    byte[]? Audio = null,
    string? Text = null,
    string? Error = null,
    long? ElapsedMilliseconds = null);

public static class PipeProtocol
{
    public static async Task WriteAsync(Stream stream, SpeechMessage message, CancellationToken token = default)
    {
        // The Audio bytes are serialized as base64 text, so the limit applies to roughly four
        // thirds of the raw PCM size.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        // Oversized frames fail before any byte is written, so the stream never holds a partial
        // frame.
        if (bytes.Length > 1_000_000) throw new InvalidDataException("IPC frame too large");
        byte[] header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, bytes.Length);
        await stream.WriteAsync(header, token);
        await stream.WriteAsync(bytes, token);
        await stream.FlushAsync(token);
    }

    public static async Task<SpeechMessage> ReadAsync(Stream stream, CancellationToken token = default)
    {
        byte[] header = new byte[4];
        // ReadExactlyAsync throws if the stream ends before the whole header or body has arrived.
        await stream.ReadExactlyAsync(header, token);
        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // Zero, negative and oversized lengths are rejected before any buffer is allocated.
        if (length <= 0 || length > 1_000_000) throw new InvalidDataException("Invalid IPC frame size");
        byte[] data = new byte[length];
        await stream.ReadExactlyAsync(data, token);
        return JsonSerializer.Deserialize<SpeechMessage>(data)
            ?? throw new InvalidDataException("Empty IPC message");
    }
}
