using System.Text.Json;

namespace RdpRelay.ConnectorCore;

/// <summary>Plik .lic z tokenem hosta: JSON { "token": "…" }.</summary>
public static class LicFile
{
    /// <summary>Token z pliku albo null, gdy go nie ma lub pliku nie da się odczytać.</summary>
    public static string? ReadToken(string path)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.TryGetProperty("token", out var t) && t.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(t.GetString())
                ? t.GetString()!.Trim()
                : null;
        }
        catch { return null; }
    }
}
