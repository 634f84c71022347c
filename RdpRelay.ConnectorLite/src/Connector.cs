using System.Diagnostics;
using System.Net.Sockets;
using RdpRelay.ConnectorCore;

namespace RdpRelay.ConnectorLite;

/// <summary>
/// Łączenie dla pojedynczego hosta: TunnelClient (TLS do relay)
/// → lokalny nasłuch na adresie hosta → plik .rdp → mstsc.exe.
/// </summary>
public static class Connector
{
    private const string RelayHost = "gateway.example";
    private const int RelayPort = 9500;
    private const string RelayTlsHost = "gateway.example";

    /// <param name="multiMonOverride">null = wg ustawień hosta, true/false wymusza.</param>
    public static Process? Connect(HostEntry host, CancellationToken ct, out string? error, bool? multiMonOverride = null)
    {
        error = null;
        TunnelClient? client = null;
        TcpListener? listener = null;
        try
        {
            client = new TunnelClient(new TunnelSettings
            {
                RelayHost = RelayHost,
                RelayPort = RelayPort,
                Token = host.Token,
                HostId = host.HostId,
                ListenAddress = host.ListenAddress,   // lokalny adres hosta (127.0.0.N)
                ListenPort = 0,                       // wolny port nadaje system przy Start()
                UseTls = true,
                TlsHostName = RelayTlsHost,           // musi się zgadzać z CN certyfikatu relay
                AllowSelfSigned = false
            }, _ => { });
            // Access is checked on the relay before any local port is opened, so a refused token
            // leaves nothing listening and writes no .rdp file.
            var (allowed, message) = client.CheckAccessAsync(ct).GetAwaiter().GetResult();

            if (!allowed)
            {
                error = message ?? "Brak dostępu.";
                return null;
            }

            int localPort;
            try
            {
                localPort = client.Start(out listener);
            }
            catch (Exception ex)
            {
                error = "Nie udało się otworzyć połączenia lokalnego:\n" + ex.Message;
                return null;
            }
            // The accept loop runs without being awaited and is tied to ct, so it keeps serving
            // mstsc after this method returns, until cancellation.
            _ = client.AcceptLoopSafeAsync(listener, ct);

            var profile = new ConnectionProfile
            {
                DisplayName = host.DisplayName,
                HostId = host.HostId,
                Token = host.Token,
                ListenAddress = host.ListenAddress,
                Username = host.Username,
                UseAllMonitors = multiMonOverride ?? host.UseAllMonitors,
                RedirectPrinters = true,
                RedirectDrives = true,
                RedirectClipboard = true
            };

            var rdpPath = RdpFileWriter.Write(profile, host.ListenAddress, localPort);
            RegistryKeys.TrustLocalDevice(host.ListenAddress);

            var psi = new ProcessStartInfo
            {
                FileName = "mstsc.exe",
                Arguments = "\"" + rdpPath + "\"",
                UseShellExecute = true
            };
            var proc = Process.Start(psi);
            if (proc != null)
            {
                // The .rdp file carries the host address and port. It is deleted when mstsc exits.
                // If ct is cancelled first, the wait throws and the delete still runs.
                _ = Task.Run(async () =>
                {
                    try { await proc.WaitForExitAsync(ct); } catch { }
                    try { File.Delete(rdpPath); } catch { }
                }, ct);
            }
            else listener.Stop();   // bez mstsc nikt się nie połączy

            return proc;
        }
        catch (Exception ex)
        {
            // Any other failure, including a cancelled access check, ends here with error set and
            // no process returned. A listener already open is stopped, which ends the accept loop.
            listener?.Stop();
            error = "Nie udało się połączyć:\n" + ex.Message;
            return null;
        }
    }
}
