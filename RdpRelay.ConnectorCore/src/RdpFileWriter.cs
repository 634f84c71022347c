namespace RdpRelay.ConnectorCore;

/// <summary>Plik .rdp dla mstsc: lokalny adres tunelu + ustawienia z profilu.</summary>
public static class RdpFileWriter
{
    public static string Write(ConnectionProfile profile, string address, int port)
    {
        var lines = new List<string> { $"full address:s:{address}:{port}" };
        if (!string.IsNullOrWhiteSpace(profile.Username))
            lines.Add("username:s:" + profile.Username);
        if (profile.UseAllMonitors)
        {
            lines.Add("use multimon:i:1");
            lines.Add("screen mode id:i:2"); // pełny ekran
        }
        lines.Add("redirectprinters:i:" + (profile.RedirectPrinters ? 1 : 0));
        lines.Add("drivestoredirect:s:" + (profile.RedirectDrives ? "*" : ""));
        lines.Add("redirectclipboard:i:" + (profile.RedirectClipboard ? 1 : 0));

        var path = Path.Combine(Path.GetTempPath(), $"RdpRelay-{Guid.NewGuid():N}.rdp");
        File.WriteAllLines(path, lines);
        return path;
    }
}
