/*
 * Keeps one control connection to the relay open and re-dials it with a doubling backoff whenever
 * a session ends. Each session sends the token, requires an AgentRegistered reply carrying a
 * hostId, then runs a heartbeat writer beside a read loop on the same stream. Each open_data
 * message starts an independent data connection to the relay that is bound to the tunnel id and
 * spliced byte for byte to the local target. Tunnels get the service stopping token, not the
 * session token, so they keep running after the control session that started them closes.
 */
using System.Net.Sockets;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RdpRelay.Shared;

namespace RdpRelay.Agent;

/// <summary>
/// Petla agenta: laczy kanal kontrolny z relayem, rejestruje hosta, utrzymuje
/// heartbeat i na kazde `open_data` otwiera osobny tunel TCP do lokalnego RDP.
/// </summary>
public sealed class AgentWorker : BackgroundService
{
    private readonly AgentConfig _cfg;
    private readonly ILogger<AgentWorker> _log;

    public AgentWorker(AgentConfig cfg, ILogger<AgentWorker> log)
    {
        _cfg = cfg;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Starts at the base value and is reset to it after a session that ends normally.
        var backoff = _cfg.ReconnectBaseSeconds;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RunOnceAsync(stoppingToken).ConfigureAwait(false);
                backoff = _cfg.ReconnectBaseSeconds;
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _log.LogWarning("Kanal kontrolny padl: {Msg}. Reconnect za {Sec}s", ex.Message, backoff);
            }

            // The wait also follows a normal return, so a clean close by the relay is not retried
            // at once. Cancellation during the wait stops the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(backoff), stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            backoff = Math.Min(backoff * 2, _cfg.ReconnectMaxSeconds);
        }
        _log.LogInformation("Agent zatrzymany.");
    }

    /// <summary>Jedna sesja: polacz → zarejestruj → czytaj komunikaty do zerwania polaczenia.</summary>
    private async Task RunOnceAsync(CancellationToken ct)
    {
        _log.LogInformation("Laczenie z relayem {Host}:{Port}...", _cfg.RelayHost, _cfg.RelayPort);
        using var control = new TcpClient();
        await control.ConnectAsync(_cfg.RelayHost, _cfg.RelayPort, ct).ConfigureAwait(false);
        // Turns off Nagle batching so small control frames are sent without delay.
        control.NoDelay = true;

        Stream controlStream = control.GetStream();
        if (_cfg.UseTls)
        {
            controlStream = await TlsHelper.WrapClientAsync(controlStream, _cfg.TlsHostName, _cfg.AllowSelfSigned, ct)
                .ConfigureAwait(false);
        }

        await Framing.WriteMessageAsync(controlStream, new ControlMessage
        {
            Type = MsgType.AgentRegister,
            Token = _cfg.Token,
        }, ct).ConfigureAwait(false);

        var reply = await Framing.ReadMessageAsync(controlStream, ct).ConfigureAwait(false);
        // Rejects a closed stream (null), a wrong message type or a missing hostId. The exception
        // is caught in ExecuteAsync and leads to a backoff retry.
        if (reply is null || reply.Type != MsgType.AgentRegistered || string.IsNullOrEmpty(reply.HostId))
            throw new InvalidOperationException(
                $"Rejestracja odrzucona: {reply?.Reason ?? reply?.Type ?? "brak odpowiedzi"}");
        var hostId = reply.HostId!;
        _log.LogInformation("Zarejestrowano. hostId = {HostId}", hostId);

        // Linked to the service token so the heartbeat stops either when this session ends or when
        // the service stops.
        using var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var heartbeatTask = HeartbeatLoopAsync(controlStream, sessionCts.Token);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var msg = await Framing.ReadMessageAsync(controlStream, ct).ConfigureAwait(false);
                if (msg is null)
                {
                    _log.LogInformation("Relay zamknal kanal kontrolny.");
                    return;
                }
                switch (msg.Type)
                {
                    // An OpenData message without a TunnelId fails the guard and falls through to
                    // default, so it is only logged.
                    case MsgType.OpenData when !string.IsNullOrEmpty(msg.TunnelId):
                        var tunnelId = msg.TunnelId!;
                        // The relay may override the port per tunnel; the host is always
                        // TargetHost from configuration.
                        var targetPort = msg.TargetPort ?? _cfg.TargetPort;
                        // Not awaited, so the read loop keeps serving control messages while the
                        // tunnel runs.
                        _ = Task.Run(() => OpenDataTunnelAsync(tunnelId, targetPort, ct), ct);
                        break;
                    case MsgType.HeartbeatAck:
                        // celowo bez logu — nie spamuj
                        break;
                    default:
                        _log.LogDebug("Zignorowano wiadomosc typu {Type}", msg.Type);
                        break;
                }
            }
        }
        finally
        {
            // The heartbeat is stopped and awaited before `using` disposes the connection, so it
            // does not write to a closed stream.
            sessionCts.Cancel();
            try { await heartbeatTask.ConfigureAwait(false); } catch { /* zakonczone */ }
        }
    }

    /// <summary>Silnik POC: na kazde open_data otwiera nowy tunel TCP do relaya i do lokalnego RDP.</summary>
    private async Task OpenDataTunnelAsync(string tunnelId, int targetPort, CancellationToken ct)
    {
        _log.LogInformation("open_data: tunel {Tunnel} -> {Host}:{Port}", tunnelId, _cfg.TargetHost, targetPort);

        // Kept nullable so finally disposes only the clients that were actually created.
        TcpClient? relayData = null;
        TcpClient? rdp = null;
        try
        {
            relayData = new TcpClient();
            await relayData.ConnectAsync(_cfg.RelayHost, _cfg.RelayPort, ct).ConfigureAwait(false);
            relayData.NoDelay = true;
            Stream relayStream = relayData.GetStream();
            if (_cfg.UseTls)
            {
                relayStream = await TlsHelper.WrapClientAsync(relayStream, _cfg.TlsHostName, _cfg.AllowSelfSigned, ct)
                    .ConfigureAwait(false);
            }

            // This single framed DataBind message tells the relay which tunnel the connection
            // belongs to; after it the stream carries raw bytes only.
            await Framing.WriteMessageAsync(relayStream, new ControlMessage
            {
                Type = MsgType.DataBind,
                TunnelId = tunnelId,
            }, ct).ConfigureAwait(false);

            rdp = new TcpClient();
            await rdp.ConnectAsync(_cfg.TargetHost, targetPort, ct).ConfigureAwait(false);
            rdp.NoDelay = true;
            var rdpStream = rdp.GetStream();

            _log.LogInformation("Tunel {Tunnel}: mostek zestawiony, przeplyw start", tunnelId);
            var a = CopyAsync(relayStream, rdpStream, ct);
            var b = CopyAsync(rdpStream, relayStream, ct);
            // When either direction ends, finally disposes both sockets, which in turn ends the
            // copy still running.
            await Task.WhenAny(a, b).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning("Tunel {Tunnel} blad: {Msg}", tunnelId, ex.Message);
        }
        finally
        {
            rdp?.Dispose();
            relayData?.Dispose();
            _log.LogInformation("Tunel {Tunnel}: zamkniety", tunnelId);
        }
    }

    /// <summary>
    /// The first heartbeat is sent only after one full interval, not right after registration.
    /// </summary>
    private async Task HeartbeatLoopAsync(Stream controlStream, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(_cfg.HeartbeatSeconds), ct).ConfigureAwait(false);
                await Framing.WriteMessageAsync(controlStream, new ControlMessage { Type = MsgType.Heartbeat }, ct)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { /* sesja konczona */ }
        catch (Exception ex)
        {
            _log.LogDebug("Heartbeat zakonczony: {Msg}", ex.Message);
        }
    }

    /// <summary>
    /// Returns normally on end of stream (a read of 0) and on any exception, so Task.WhenAny sees
    /// completion in either case.
    /// </summary>
    private static async Task CopyAsync(Stream from, Stream to, CancellationToken ct)
    {
        var buffer = new byte[81920];
        try
        {
            int read;
            while ((read = await from.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                await to.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
        }
        catch
        {
            // zerwany socket / anulowanie — koniec strony, bez wyjatku
        }
    }
}
