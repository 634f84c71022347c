/*
 * Builds the agent's settings from two layers: FromEnvironment reads AGENT_* environment variables
 * over built-in defaults, and FromConfiguration lays the "Agent" configuration section on top of
 * that result. A value from a lower layer survives only when the higher one is missing or cannot
 * be parsed, so a property resolves as section, then environment variable, then default. The
 * properties are init-only, so a built instance cannot change afterwards.
 */
using Microsoft.Extensions.Configuration;

namespace RdpRelay.Agent;

/// <summary>
/// Konfiguracja agenta: AGENT_* env-vars lub sekcja "Agent" w appsettings.json.
/// </summary>
public sealed class AgentConfig
{
    public string RelayHost { get; init; } = "127.0.0.1";
    public int RelayPort { get; init; } = 9500;
    public string Token { get; init; } = "agent-dev-token";
    public string TargetHost { get; init; } = "127.0.0.1";
    public int TargetPort { get; init; } = 3389;

    /// <summary>
    /// HeartbeatSeconds is the pause between heartbeat frames. The reconnect pair bounds a doubling
    /// backoff: with 3 and 30 the waits run 3, 6, 12, 24, 30, 30.
    /// </summary>
    public int HeartbeatSeconds { get; init; } = 30;
    public int ReconnectBaseSeconds { get; init; } = 3;
    public int ReconnectMaxSeconds { get; init; } = 30;

    /// <summary>Laczyc z relayem po TLS (kanal kontrolny + tunele danych).</summary>
    public bool UseTls { get; init; } = true;
    /// <summary>
    /// Passed, together with AllowSelfSigned, to TlsHelper.WrapClientAsync for the control
    /// connection and for every data connection.
    /// </summary>
    public string TlsHostName { get; init; } = "localhost";

    /// <summary>Akceptuj samopodpisany certyfikat relaya (POC; domyslnie false).</summary>
    public bool AllowSelfSigned { get; init; } = false;

    public static AgentConfig FromEnvironment() => new()
    {
        RelayHost = GetStr("AGENT_RELAY_HOST", "127.0.0.1"),
        RelayPort = GetInt("AGENT_RELAY_PORT", 9500),
        Token = GetStr("AGENT_TOKEN", "agent-dev-token"),
        TargetHost = GetStr("AGENT_TARGET_HOST", "127.0.0.1"),
        TargetPort = GetInt("AGENT_TARGET_PORT", 3389),
        HeartbeatSeconds = GetInt("AGENT_HEARTBEAT", 30),
        ReconnectBaseSeconds = GetInt("AGENT_RECONNECT_BASE", 3),
        ReconnectMaxSeconds = GetInt("AGENT_RECONNECT_MAX", 30),
        UseTls = GetBool("AGENT_USE_TLS", true),
        TlsHostName = GetStr("AGENT_TLS_HOST", "localhost"),
        AllowSelfSigned = GetBool("AGENT_ALLOW_SELFSIGNED", false),
    };

    /// <summary>Kaskada: appsettings.json (sekcja "Agent") → env-vary.</summary>
    public static AgentConfig FromConfiguration(IConfiguration cfg)
    {
        // GetSection returns an empty section rather than null when "Agent" is absent, so every
        // lookup yields null and the environment values pass through.
        var agent = cfg.GetSection("Agent");
        var env = FromEnvironment();
        // String keys fall back only on null, so an empty string in the section overrides the
        // environment value, unlike GetStr.
        return new AgentConfig
        {
            RelayHost = agent["RelayHost"] ?? env.RelayHost,
            RelayPort = GetIntOr(agent["RelayPort"], env.RelayPort),
            Token = agent["Token"] ?? env.Token,
            TargetHost = agent["TargetHost"] ?? env.TargetHost,
            TargetPort = GetIntOr(agent["TargetPort"], env.TargetPort),
            HeartbeatSeconds = GetIntOr(agent["HeartbeatSeconds"], env.HeartbeatSeconds),
            ReconnectBaseSeconds = GetIntOr(agent["ReconnectBaseSeconds"], env.ReconnectBaseSeconds),
            ReconnectMaxSeconds = GetIntOr(agent["ReconnectMaxSeconds"], env.ReconnectMaxSeconds),
            UseTls = GetBoolOr(agent["UseTls"], env.UseTls),
            TlsHostName = agent["TlsHostName"] ?? env.TlsHostName,
            AllowSelfSigned = GetBoolOr(agent["AllowSelfSigned"], env.AllowSelfSigned),
        };
    }

    /// <summary>
    /// Null or unparseable text keeps the fallback, e.g. "abc" gives def. bool.TryParse accepts
    /// "true" or "False" in any case but rejects "1".
    /// </summary>
    private static int GetIntOr(string? v, int def) => int.TryParse(v, out var r) ? r : def;
    private static bool GetBoolOr(string? v, bool def) => bool.TryParse(v, out var r) ? r : def;

    private static bool GetBool(string key, bool def) =>
        bool.TryParse(Environment.GetEnvironmentVariable(key), out var v) ? v : def;

    /// <summary>
    /// An unset or empty variable keeps the default.
    /// </summary>
    private static string GetStr(string key, string def) =>
        Environment.GetEnvironmentVariable(key) is { Length: > 0 } v ? v : def;

    private static int GetInt(string key, int def) =>
        int.TryParse(Environment.GetEnvironmentVariable(key), out var v) ? v : def;
}
