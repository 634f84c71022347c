using System.Net;
using System.Net.Sockets;
using RdpRelay.Shared;

namespace RdpRelay.ConnectorCore;

/// <summary>
/// Strona klienta tunelu: każde lokalne połączenie (mstsc) dostaje własny connect_request do relaya
/// i po connect_ready jest kopiowane w obie strony — lustro AgentWorker po stronie hosta.
/// </summary>
public sealed class TunnelClient
{
    private readonly TunnelSettings _s;
    private readonly Action<string> _log;

    public TunnelClient(TunnelSettings settings, Action<string> log)
    {
        _s = settings;
        _log = log;
    }

    /// <summary>Jeden connect_request: connect_ready = dostęp, connect_error = powód odmowy.</summary>
    public async Task<(bool allowed, string? message)> CheckAccessAsync(CancellationToken ct)
    {
        var (relay, reply) = await OpenTunnelAsync(ct).ConfigureAwait(false);
        relay.Dispose();
        return reply?.Type == MsgType.ConnectReady
            ? (true, null)
            : (false, reply?.Reason ?? "Relay zamknął połączenie bez odpowiedzi.");
    }

    /// <summary>Nasłuch na ListenAddress:ListenPort; zwraca faktyczny port.</summary>
    public int Start(out TcpListener listener)
    {
        listener = new TcpListener(IPAddress.Parse(_s.ListenAddress), _s.ListenPort);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Przyjmuje lokalne połączenia do anulowania ct; nigdy nie rzuca (błędy idą do logu).</summary>
    public async Task AcceptLoopSafeAsync(TcpListener listener, CancellationToken ct)
    {
        using var stop = ct.Register(listener.Stop);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var local = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                _ = Task.Run(() => PipeAsync(local, ct));
            }
            catch (Exception ex)
            {
                if (!ct.IsCancellationRequested) _log("Nasłuch zakończony: " + ex.Message);
                break;
            }
        }
    }

    private async Task PipeAsync(TcpClient local, CancellationToken ct)
    {
        using (local)
        {
            try
            {
                var (relay, reply) = await OpenTunnelAsync(ct).ConfigureAwait(false);
                using (relay)
                {
                    if (reply?.Type != MsgType.ConnectReady)
                    {
                        _log("Relay odrzucił tunel: " + (reply?.Reason ?? "brak odpowiedzi"));
                        return;
                    }
                    local.NoDelay = true;
                    var localStream = local.GetStream();
                    await Task.WhenAny(localStream.CopyToAsync(relay, 81920, ct), relay.CopyToAsync(localStream, 81920, ct))
                        .ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _log("Tunel błąd: " + ex.Message);
            }
        }
    }

    private async Task<(Stream relay, ControlMessage? reply)> OpenTunnelAsync(CancellationToken ct)
    {
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            await tcp.ConnectAsync(_s.RelayHost, _s.RelayPort).ConfigureAwait(false);
            Stream stream = tcp.GetStream();
            if (_s.UseTls)
                stream = await TlsHelper.WrapClientAsync(stream, _s.TlsHostName, _s.AllowSelfSigned, ct).ConfigureAwait(false);
            await Framing.WriteMessageAsync(stream, new ControlMessage
            {
                Type = MsgType.ConnectRequest,
                Token = _s.Token,
                HostId = _s.HostId,
            }, ct).ConfigureAwait(false);
            return (stream, await Framing.ReadMessageAsync(stream, ct).ConfigureAwait(false));
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
    }
}
