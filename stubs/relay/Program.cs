// Stand-in for the RdpRelay relay server: starts RelayServer with relay.json (paths relative to the
// current folder, the repository root in the README's commands).
using System.Net;
using System.Net.Sockets;
using RdpRelay.Relay;
using RdpRelay.Shared;

var cfg = RelayConfig.Load(args.Length > 0 ? args[0] : "stubs/relay/relay.json");
var cert = TlsHelper.LoadServerCertificate(cfg.Certificate, cfg.CertificatePassword);
using var cts = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
await new RelayServer(cfg, cert, Console.WriteLine).RunAsync(new TcpListener(IPAddress.Loopback, cfg.Port), cts.Token);
