// Stand-in for the RdpRelay relay server, which is not part of this project and can't be had here:
// a small working relay written from its callers (AgentWorker, TunnelClient). Settings: relay.json.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using RdpRelay.Shared;

namespace RdpRelay.Relay;

public sealed class RelayConfig
{
    public int Port { get; set; } = 9500;
    public string Certificate { get; set; } = "";
    public string CertificatePassword { get; set; } = "";
    public List<RelayHost> Hosts { get; set; } = new();

    public static RelayConfig Load(string path) =>
        JsonSerializer.Deserialize<RelayConfig>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
}

public sealed class RelayHost
{
    public string HostId { get; set; } = "";
    public string AgentToken { get; set; } = "";
    public List<string> ClientTokens { get; set; } = new();
}

public sealed class RelayServer
{
    private static readonly TimeSpan BindTimeout = TimeSpan.FromSeconds(10);

    private readonly RelayConfig _cfg;
    private readonly X509Certificate2 _cert;
    private readonly Action<string> _log;
    private readonly ConcurrentDictionary<string, AgentChannel> _online = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<Stream>> _pending = new();

    public RelayServer(RelayConfig cfg, X509Certificate2 cert, Action<string> log)
    {
        _cfg = cfg;
        _cert = cert;
        _log = log;
    }

    public async Task RunAsync(TcpListener listener, CancellationToken ct)
    {
        listener.Start();
        _log($"Relay nasluchuje na {listener.LocalEndpoint}");
        using var stop = ct.Register(listener.Stop);
        while (!ct.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await listener.AcceptTcpClientAsync(ct); }
            catch when (ct.IsCancellationRequested) { break; }
            _ = Task.Run(() => HandleAsync(tcp, ct), ct);
        }
    }

    private async Task HandleAsync(TcpClient tcp, CancellationToken ct)
    {
        Stream? stream = null;
        var handedOver = false;
        try
        {
            tcp.NoDelay = true;
            stream = await TlsHelper.WrapServerAsync(tcp.GetStream(), _cert, ct);
            var first = await Framing.ReadMessageAsync(stream, ct);
            switch (first?.Type)
            {
                case MsgType.AgentRegister:
                    await AgentAsync(stream, first.Token, ct);
                    break;
                case MsgType.ConnectRequest:
                    await ClientAsync(stream, first, ct);
                    break;
                case MsgType.DataBind when first.TunnelId != null && _pending.TryRemove(first.TunnelId, out var bind):
                    // Strumien agenta przejmuje klient tunelu; on go zamknie.
                    handedOver = bind.TrySetResult(stream);
                    break;
                default:
                    _log($"Nieoczekiwana wiadomosc: {first?.Type ?? "brak"}");
                    break;
            }
        }
        catch (Exception ex)
        {
            _log("Polaczenie zakonczone bledem: " + ex.Message);
        }
        finally
        {
            if (!handedOver)
            {
                stream?.Dispose();
                tcp.Dispose();
            }
        }
    }

    private async Task AgentAsync(Stream stream, string? token, CancellationToken ct)
    {
        var host = _cfg.Hosts.FirstOrDefault(h => h.AgentToken == token);
        if (host is null)
        {
            await RefuseAsync(stream, "Nieznany token agenta", ct);
            return;
        }
        var channel = new AgentChannel(stream);
        _online[host.HostId] = channel;
        _log($"Agent zarejestrowany: {host.HostId}");
        try
        {
            await channel.SendAsync(new ControlMessage { Type = MsgType.AgentRegistered, HostId = host.HostId }, ct);
            while (await Framing.ReadMessageAsync(stream, ct) is { } msg)
            {
                if (msg.Type == MsgType.Heartbeat)
                    await channel.SendAsync(new ControlMessage { Type = MsgType.HeartbeatAck }, ct);
            }
        }
        finally
        {
            _online.TryRemove(new KeyValuePair<string, AgentChannel>(host.HostId, channel));
            _log($"Agent rozlaczony: {host.HostId}");
        }
    }

    private async Task ClientAsync(Stream client, ControlMessage req, CancellationToken ct)
    {
        var host = _cfg.Hosts.FirstOrDefault(h => h.HostId == req.HostId);
        if (host is null || req.Token is null || !host.ClientTokens.Contains(req.Token))
        {
            await RefuseAsync(client, $"Brak dostępu: nieprawidłowy token dla hosta {req.HostId}.", ct);
            return;
        }
        if (!_online.TryGetValue(host.HostId, out var channel))
        {
            await RefuseAsync(client, $"Host {host.HostId} jest offline.", ct);
            return;
        }

        var tunnelId = Guid.NewGuid().ToString("N");
        var bind = new TaskCompletionSource<Stream>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[tunnelId] = bind;
        Stream agent;
        try
        {
            await channel.SendAsync(new ControlMessage { Type = MsgType.OpenData, TunnelId = tunnelId }, ct);
            agent = await bind.Task.WaitAsync(BindTimeout, ct);
        }
        catch (TimeoutException)
        {
            await RefuseAsync(client, $"Agent hosta {host.HostId} nie otworzył tunelu.", ct);
            return;
        }
        finally
        {
            _pending.TryRemove(tunnelId, out _);
        }
        await using (agent)
        {
            await Framing.WriteMessageAsync(client, new ControlMessage { Type = MsgType.ConnectReady, TunnelId = tunnelId }, ct);
            _log($"Tunel {tunnelId} -> {host.HostId}");
            await Task.WhenAny(client.CopyToAsync(agent, ct), agent.CopyToAsync(client, ct));
        }
    }

    /// <summary>Odmowa: powod do logu i do drugiej strony jako connect_error; polaczenie zamyka HandleAsync.</summary>
    private async Task RefuseAsync(Stream stream, string reason, CancellationToken ct)
    {
        _log("Odmowa: " + reason);
        await Framing.WriteMessageAsync(stream, new ControlMessage { Type = MsgType.ConnectError, Reason = reason }, ct);
    }

    /// <summary>Kanal kontrolny agenta; zapisy z roznych zadan nie moga sie przeplatac.</summary>
    private sealed class AgentChannel(Stream stream)
    {
        private readonly SemaphoreSlim _write = new(1, 1);

        public async Task SendAsync(ControlMessage msg, CancellationToken ct)
        {
            await _write.WaitAsync(ct);
            try { await Framing.WriteMessageAsync(stream, msg, ct); }
            finally { _write.Release(); }
        }
    }
}
