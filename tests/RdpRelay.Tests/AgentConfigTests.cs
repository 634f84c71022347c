/*
 * Checks how AgentConfig.FromConfiguration layers its sources: a value in the Agent section beats
 * an AGENT_* environment variable, which in turn beats the built-in default.
 */
using Microsoft.Extensions.Configuration;
using RdpRelay.Agent;

namespace RdpRelay.Tests;

public class AgentConfigTests
{
    [Fact]
    public void SectionOverEnvironmentOverDefaults()
    {
        // Environment variables are process-wide, so the finally block clears all three keys to
        // keep them from leaking into other tests.
        Environment.SetEnvironmentVariable("AGENT_TOKEN", "z-env");
        Environment.SetEnvironmentVariable("AGENT_TARGET_PORT", "3390");
        Environment.SetEnvironmentVariable("AGENT_USE_TLS", "false");
        try
        {
            var cfg = AgentConfig.FromConfiguration(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Agent:Token"] = "z-sekcji",
                ["Agent:UseTls"] = "nie-bool",
            }).Build());
            // UseTls is expected to be false, the environment's value, even though the section
            // holds a non-boolean string for it. RelayPort 9500 is set by neither source.
            Assert.Equal(("z-sekcji", 3390, false, 9500), (cfg.Token, cfg.TargetPort, cfg.UseTls, cfg.RelayPort));
        }
        finally
        {
            foreach (var key in new[] { "AGENT_TOKEN", "AGENT_TARGET_PORT", "AGENT_USE_TLS" })
                Environment.SetEnvironmentVariable(key, null);
        }
    }
}
