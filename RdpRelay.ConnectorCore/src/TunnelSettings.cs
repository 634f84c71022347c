namespace RdpRelay.ConnectorCore;

/// <summary>Parametry tunelu do relaya dla jednego hosta.</summary>
public sealed class TunnelSettings
{
    public string RelayHost { get; set; } = "";
    public int RelayPort { get; set; }
    public string Token { get; set; } = "";
    public string HostId { get; set; } = "";
    /// <summary>Lokalny adres nasłuchu (127.0.0.N); port 0 = wolny port nadaje system.</summary>
    public string ListenAddress { get; set; } = "127.0.0.1";
    public int ListenPort { get; set; }
    public bool UseTls { get; set; } = true;
    public string TlsHostName { get; set; } = "";
    public bool AllowSelfSigned { get; set; }
}

/// <summary>Ustawienia połączenia zapisywane do pliku .rdp.</summary>
public sealed class ConnectionProfile
{
    public string DisplayName { get; set; } = "";
    public string HostId { get; set; } = "";
    public string Token { get; set; } = "";
    public string ListenAddress { get; set; } = "";
    public string? Username { get; set; }
    public bool UseAllMonitors { get; set; }
    public bool RedirectPrinters { get; set; }
    public bool RedirectDrives { get; set; }
    public bool RedirectClipboard { get; set; }
}
