/*
 * Holds the saved list of remote hosts and reads and writes it as indented camelCase JSON in a
 * folder under the common application data directory. `Load` accepts either the current object
 * with a `hosts` array or an older flat object describing one host. It converts the flat form into
 * a one-entry list and tries to write it back. Each `HostEntry` carries a generated `Id`, which
 * shortcuts use, and a loopback listen address of the form 127.0.0.N, which `AddHost` chooses so
 * it differs from the addresses already in use.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RdpRelay.ConnectorLite;

public sealed class HostEntry
{
    /// <summary>
    /// A GUID in "N" format (32 hex digits, no dashes); entries from older files have it empty
    /// until `EnsureIds` fills it.
    /// </summary>
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string HostId { get; set; } = "";
    public string Token { get; set; } = "";
    public string? Username { get; set; }
    public bool UseAllMonitors { get; set; }
    /// <summary>
    /// This default applies to entries deserialized without a listen address.
    /// </summary>
    public string ListenAddress { get; set; } = "127.0.0.2";
}

public sealed class LiteConfig
{
    public List<HostEntry> Hosts { get; set; } = new();

    private static string ConfigDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RALDAREN", "ZdalnyPulpit");
    private static string ConfigPath => Path.Combine(ConfigDir, "config.json");

    public static bool Exists() => File.Exists(ConfigPath);

    public static LiteConfig? Load()
    {
        try
        {
            // A missing file returns null, as does any read or parse failure through the catch
            // below.
            if (!File.Exists(ConfigPath)) return null;
            var json = File.ReadAllText(ConfigPath);
            // Obecny format { "hosts": [...] }; dawny klient RDP miał płaski obiekt.
            using var doc = JsonDocument.Parse(json);
            // The format is chosen by whether a `hosts` property is present; the camelCase naming
            // policy makes `Hosts` serialize under that name.
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("hosts", out _))
            {
                var loaded = JsonSerializer.Deserialize<LiteConfig>(json, JsonOpts) ?? new LiteConfig();
                // Newly generated Ids are written back; a failed write is ignored, so loading
                // still succeeds with the Ids held only in memory.
                if (loaded.EnsureIds())
                    try { loaded.Save(); } catch { }   // przy okazji uzupełnij Id
                return loaded;
            }
            var rdp = JsonSerializer.Deserialize<LegacyConfig>(json, JsonOpts);
            var cfg = new LiteConfig();
            // A flat file without a host id yields an empty configuration, which is not written.
            if (rdp != null && !string.IsNullOrWhiteSpace(rdp.HostId))
            {
                cfg.Hosts.Add(new HostEntry
                {
                    Id = Guid.NewGuid().ToString("N"),
                    DisplayName = string.IsNullOrWhiteSpace(rdp.DisplayName) ? rdp.HostId : rdp.DisplayName,
                    HostId = rdp.HostId,
                    Token = rdp.Token,
                    ListenAddress = "127.0.0.2"
                });
                // Saving the converted form makes the next load take the `hosts` path.
                try { cfg.Save(); } catch { }
            }
            return cfg;
        }
        catch { return null; }
    }

    public void Save()
    {
        // Creates the folder on first save; when it already exists, this does nothing.
        Directory.CreateDirectory(ConfigDir);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, JsonOpts));
    }

    /// <summary>
    /// Host ids are compared case-insensitively, so "SRV01" finds "srv01".
    /// </summary>
    public HostEntry? FindByHostId(string hostId) =>
        Hosts.FirstOrDefault(h => string.Equals(h.HostId, hostId, StringComparison.OrdinalIgnoreCase));

    /// <summary>Szuka po identyfikatorze wewnętrznym (skróty .lnk używają /id:…).</summary>
    public HostEntry? FindById(string id) =>
        Hosts.FirstOrDefault(h => string.Equals(h.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Dopisuje Id konfiguracjom ze starych konfiguracji. Zwraca true, gdy coś zmienił.</summary>
    public bool EnsureIds()
    {
        // Returns true if at least one entry received a new `Id`, which tells `Load` whether to
        // save.
        bool changed = false;
        foreach (var h in Hosts)
        {
            if (string.IsNullOrWhiteSpace(h.Id)) { h.Id = Guid.NewGuid().ToString("N"); changed = true; }
        }
        return changed;
    }

    public HostEntry AddHost(string displayName, string hostId, string token, string? username = null, bool useAllMonitors = false)
    {
        var entry = new HostEntry
        {
            Id = Guid.NewGuid().ToString("N"),
            DisplayName = displayName,
            HostId = hostId,
            Token = token,
            Username = string.IsNullOrWhiteSpace(username) ? null : username.Trim(),
            UseAllMonitors = useAllMonitors,
            ListenAddress = NextFreeAddress()
        };
        Hosts.Add(entry);
        return entry;
    }

    public void RemoveHost(HostEntry entry) => Hosts.Remove(entry);

    /// <summary>Lokalny adres Connectora — unikat dla każdego hosta (127.0.0.N).</summary>
    private string NextFreeAddress()
    {
        var used = new HashSet<string>(Hosts.Select(h => h.ListenAddress));
        for (int i = 2; i <= 254; i++)
        {
            var candidate = $"127.0.0.{i}";
            if (!used.Contains(candidate)) return candidate;
        }
        // Reached only when all 253 addresses are taken.
        return "127.0.0.2";
    }

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private sealed class LegacyConfig
    {
        public string DisplayName { get; set; } = "";
        public string HostId { get; set; } = "";
        public string Token { get; set; } = "";
    }
}
