using RdpRelay.ConnectorLite;

namespace RdpRelay.ConnectorTests;

public class LiteConfigTests
{
    private static readonly string ConfigPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RALDAREN", "ZdalnyPulpit", "config.json");

    [Fact]
    public void LoadMigratesFlatFormatAndFillsMissingIds()
    {
        var saved = File.Exists(ConfigPath) ? File.ReadAllText(ConfigPath) : null;
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        try
        {
            File.WriteAllText(ConfigPath, "{ \"displayName\": \"\", \"hostId\": \"stary-pc\", \"token\": \"t1\" }");
            var old = Assert.Single(LiteConfig.Load()!.Hosts);
            Assert.Equal(("stary-pc", "stary-pc", "t1", "127.0.0.2"), (old.DisplayName, old.HostId, old.Token, old.ListenAddress));
            Assert.Equal(old.Id, LiteConfig.Load()!.FindByHostId("STARY-PC")?.Id); // zapisany już w nowym formacie

            File.WriteAllText(ConfigPath, "{ \"hosts\": [ { \"hostId\": \"a-pc\", \"token\": \"t2\", \"listenAddress\": \"127.0.0.3\" } ] }");
            var cfg = LiteConfig.Load()!;
            var id = Assert.Single(cfg.Hosts).Id;
            Assert.False(string.IsNullOrEmpty(id));
            var reloaded = LiteConfig.Load()!;
            Assert.Same(cfg.Hosts[0], cfg.FindById(reloaded.Hosts[0].Id.ToUpperInvariant())); // uzupełnione Id zapisane
            Assert.Null(cfg.FindById("brak"));

            File.WriteAllText(ConfigPath, "{ \"token\": \"bez hosta\" }");
            Assert.Empty(LiteConfig.Load()!.Hosts);
        }
        finally
        {
            if (saved == null) File.Delete(ConfigPath);
            else File.WriteAllText(ConfigPath, saved);
        }
    }

    [Fact]
    public void AddHostTakesNextFreeAddressAndEnsureIdsFillsOnlyMissing()
    {
        var cfg = new LiteConfig();
        cfg.Hosts.Add(new HostEntry { Id = "x", ListenAddress = "127.0.0.2" });
        cfg.Hosts.Add(new HostEntry { ListenAddress = "127.0.0.4" });
        var added = cfg.AddHost("B", "b-pc", "t", "  jan ");
        Assert.Equal(("127.0.0.3", "jan"), (added.ListenAddress, added.Username));
        Assert.Equal("127.0.0.5", cfg.AddHost("C", "c-pc", "t").ListenAddress);

        Assert.True(cfg.EnsureIds());
        Assert.Equal("x", cfg.Hosts[0].Id);
        Assert.False(cfg.EnsureIds());
    }
}
