using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RdpRelay.Agent;

/// <summary>
/// RdpRelay.Agent — usługa wewnątrz LAN: laczy sie z relayem, rejestruje hosta
/// i odpowiada na open_data tunelem TCP do lokalnego RDP (np. 127.0.0.1:3389).
///
/// Tryb usługi Windows: `sc create RdpRelayAgent binPath= "...\RdpRelay.Agent.exe"`.
/// </summary>
internal class Program
{
    private static async Task Main(string[] args)
    {
        // A Windows service does not start in the executable's folder, so settings are looked up
        // next to the executable instead of in the working directory.
        var contentRoot = AppContext.BaseDirectory;
        IConfiguration fileCfg = new ConfigurationBuilder()
            .SetBasePath(contentRoot)
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
            .AddEnvironmentVariables()
            .Build();
        // Settings are read once, before the host is built, so later edits to appsettings.json
        // apply only after a restart.
        var cfg = AgentConfig.FromConfiguration(fileCfg);

        IHost host = Host.CreateDefaultBuilder(args)
            .UseWindowsService(opt => opt.ServiceName = "RdpRelayAgent")
            .UseContentRoot(contentRoot)
            .ConfigureServices(services =>
            {
                services.AddSingleton(cfg);
                services.AddHostedService<AgentWorker>();
            })
            .Build();

        Console.WriteLine("=== RdpRelay Agent ===");
        Console.WriteLine($"Relay:   {cfg.RelayHost}:{cfg.RelayPort}");
        Console.WriteLine($"Target:  {cfg.TargetHost}:{cfg.TargetPort}");
        // Shows the TLS host name, or "wylaczony" when TLS is off.
        Console.WriteLine($"TLS:     {(cfg.UseTls ? cfg.TlsHostName : "wylaczony")}");
        Console.WriteLine();

        await host.RunAsync();
    }
}
