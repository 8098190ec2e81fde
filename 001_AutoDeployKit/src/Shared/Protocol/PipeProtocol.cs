/*
 * Frames messages on the service's named pipe. WriteAsync serializes an object to UTF-8 JSON with
 * the shared options, then sends a 4-byte length header followed by the body. ReadAsync reads the
 * header, checks the length, and returns the raw body bytes for the caller to deserialize.
 * PipeRequest and PipeResponse are envelope types: an operation name with arguments, and a success
 * flag with an error or data.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace AutoDeployKit.Shared;

/// <summary>Framing for the named pipe: each message is a 4-byte length
/// followed by that many bytes of JSON.</summary>
public static class PipeProtocol
{
    public const string PipeName = "AutoDeployKit.Service.v2";
    /// <summary>
    /// The limit is 32 MiB (33,554,432 bytes); ReadAsync rejects any larger length before
    /// allocating the body.
    /// </summary>
    public const int MaxMessageBytes = 32 * 1024 * 1024;

    /// <summary>
    /// Names are written in camelCase and read case-insensitively, null properties are left out,
    /// and enums are written as camelCase strings while integer enum values are still accepted on
    /// read.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) },
    };

    public static async Task WriteAsync(Stream stream, object message, CancellationToken ct)
    {
        // The runtime type is used, so members of the actual object are written even when it is
        // passed as object.
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(message, message.GetType(), Json);
        // The header uses the machine's byte order, which matches the BitConverter.ToInt32 call in
        // ReadAsync.
        byte[] header = BitConverter.GetBytes(body.Length);
        await stream.WriteAsync(header, ct).ConfigureAwait(false);
        await stream.WriteAsync(body, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Returns null when the stream ends before a whole message.</summary>
    public static async Task<byte[]?> ReadAsync(Stream stream, CancellationToken ct)
    {
        byte[] header = new byte[4];
        if (!await ReadExactAsync(stream, header, ct).ConfigureAwait(false))
        {
            return null;
        }

        int length = BitConverter.ToInt32(header, 0);
        // A negative length from a corrupt header is rejected here as well.
        if (length < 0 || length > MaxMessageBytes)
        {
            throw new InvalidDataException("Message too large.");
        }

        byte[] body = new byte[length];
        // A body cut short returns null, just as a stream that ends cleanly between messages does.
        if (!await ReadExactAsync(stream, body, ct).ConfigureAwait(false))
        {
            return null;
        }

        return body;
    }

    /// <summary>
    /// Loops because a single stream read can return fewer bytes than requested. A zero-byte read
    /// means the stream has ended, and the partial buffer is abandoned.
    /// </summary>
    private static async Task<bool> ReadExactAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = await stream.ReadAsync(buffer.AsMemory(read), ct).ConfigureAwait(false);
            if (n == 0)
            {
                return false;
            }

            read += n;
        }

        return true;
    }
}

public sealed class PipeRequest
{
    public string Op { get; set; } = "";
    public JsonElement? Args { get; set; }
}

public sealed class PipeResponse
{
    public bool Ok { get; set; }
    public string? Code { get; set; }
    public string? Error { get; set; }
    public JsonElement? Data { get; set; }
}
