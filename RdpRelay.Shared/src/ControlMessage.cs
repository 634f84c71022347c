using System.Text.Json;
using System.Text.Json.Serialization;

namespace RdpRelay.Shared;

/// <summary>
/// Pojedyncza wiadomość protokołu sterującego relaya. Wszystkie pola poza TYPE
/// są opcjonalne — serializujemy je tylko tam, gdzie mają znaczenie, żeby
/// nie polegać na tym, że klient i serwer dokładnie tak samo skonstruują obiekt.
/// </summary>
public sealed class ControlMessage
{
    public string Type { get; set; } = "";
    public string? Token { get; set; }
    public string? HostId { get; set; }
    public string? TunnelId { get; set; }
    public int? TargetPort { get; set; }
    public string? Reason { get; set; }
}

/// <summary>
/// Framing prostych wiadomości kontrolnych: [4 bajty długość Big-Endian] + [JSON UTF-8].
/// Celowo nie streamowalne (max 64 KB na wiadomość) — kod kontrolny ma krótkie
/// komunikaty, a nie paczki strumieniowe.
/// </summary>
public static class Framing
{
    private const int MaxFrameBytes = 65536;

    public static async Task WriteMessageAsync(Stream stream, ControlMessage msg, CancellationToken ct)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(msg, JsonOpts);
        var header = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, json.Length);
        // Header and body go out as two writes, so concurrent writers on one stream could
        // interleave frames.
        await stream.WriteAsync(header, ct).ConfigureAwait(false);
        await stream.WriteAsync(json, ct).ConfigureAwait(false);
        // Flush so a buffered stream sends the whole frame before the caller waits for a reply.
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    public static async Task<ControlMessage?> ReadMessageAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        // A null result means the stream ended between frames, not inside one.
        if (!await ReadExactlyOrEofAsync(stream, header, ct).ConfigureAwait(false))
        {
            return null;
        }
        var len = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header);
        // A header with the high bit set reads as negative. Zero passes this check but leaves no
        // JSON to parse.
        if (len is < 0 or > MaxFrameBytes)
        {
            throw new InvalidDataException($"Nieprawidlowa dlugosc ramki kontrolnej: {len}");
        }
        var payload = new byte[len];
        if (!await ReadExactlyOrEofAsync(stream, payload, ct).ConfigureAwait(false))
        {
            throw new EndOfStreamException("Strumien urwany w srodku ramki kontrolnej.");
        }
        var msg = JsonSerializer.Deserialize<ControlMessage>(payload, JsonOpts);
        if (msg is null || string.IsNullOrEmpty(msg.Type))
        {
            throw new InvalidDataException("Pusta lub beztypowa wiadomosc kontrolna.");
        }
        return msg;
    }

    private static async Task<bool> ReadExactlyOrEofAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(read), ct).ConfigureAwait(false);
            if (n == 0)
            {
                // EOF before any byte returns false, which at a frame boundary means the peer
                // closed cleanly; EOF after a partial read always throws.
                return read == 0 ? false : throw new EndOfStreamException("Nieoczekiwany EOF.");
            }
            read += n;
        }
        return true;
    }

    /// <summary>
    /// Writer and reader must share these options: camelCase names, and null fields left out, so
    /// missing fields read back as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}

internal static class Utf8
{
    public static byte[] Bytes(string s) => System.Text.Encoding.UTF8.GetBytes(s);
}
