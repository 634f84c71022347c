/*
 * Wraps an existing stream in an SslStream for either the server or the client side, limited to
 * TLS 1.2 and 1.3, and loads the server's PFX certificate. The server side asks for no client
 * certificate. Message type constants are the strings that go into ControlMessage.Type.
 */
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace RdpRelay.Shared;

/// <summary>
/// Wspólne parametry TLS dla relaya (TLS1.2/1.3), helper ładowania certyfikatu PFX
/// oraz przygotowanie strumienia SslStream w trybie serwera/klienta.
/// </summary>
public static class TlsHelper
{
    private const SslProtocols Protocols = SslProtocols.Tls12 | SslProtocols.Tls13;

    public static async Task<SslStream> WrapServerAsync(Stream inner, X509Certificate2 serverCert, CancellationToken ct)
    {
        // With leaveInnerStreamOpen false, disposing the returned SslStream also closes the inner
        // stream, so the caller should dispose only the wrapper.
        var ssl = new SslStream(inner, leaveInnerStreamOpen: false);
        var opts = new SslServerAuthenticationOptions
        {
            ServerCertificate = serverCert,
            ClientCertificateRequired = false,
            EnabledSslProtocols = Protocols
        };
        await ssl.AuthenticateAsServerAsync(opts, ct).ConfigureAwait(false);
        return ssl;
    }

    public static async Task<SslStream> WrapClientAsync(Stream inner, string targetHost, bool allowSelfSigned, CancellationToken ct)
    {
        // The comparisons are exact equality, so chain errors are accepted only when they are the
        // sole flag; a name mismatch, alone or combined with chain errors, still fails. A null
        // callback keeps default validation.
        RemoteCertificateValidationCallback? cb = allowSelfSigned
            ? (_, _, _, errors) => errors == SslPolicyErrors.None
                || errors == SslPolicyErrors.RemoteCertificateChainErrors // self-signed wewnątrz VPN/LAN
            : null;
        var ssl = new SslStream(inner, leaveInnerStreamOpen: false, cb);
        var opts = new SslClientAuthenticationOptions
        {
            TargetHost = targetHost,
            EnabledSslProtocols = Protocols
        };
        await ssl.AuthenticateAsClientAsync(opts, ct).ConfigureAwait(false);
        return ssl;
    }

    /// <summary>
    /// Ładuje certyfikat z pliku PFX (MachineKeySet | PersistKeySet).
    /// </summary>
    public static X509Certificate2 LoadServerCertificate(string pfxPath, string password)
    {
        if (!File.Exists(pfxPath))
        {
            throw new FileNotFoundException("Nie znaleziono certyfikatu PFX: " + pfxPath);
        }
        // MachineKeySet puts the private key in the machine key store, and PersistKeySet keeps
        // that key after the certificate object is disposed.
        return new X509Certificate2(
            pfxPath,
            password,
            X509KeyStorageFlags.MachineKeySet
            | X509KeyStorageFlags.PersistKeySet);
    }
}

/// <summary>
/// Typy wiadomości protokołu sterującego.
/// </summary>
public static class MsgType
{
    /// <summary>
    /// Both ends compare these strings exactly, so renaming a value breaks talking to peers that
    /// still use the old one.
    /// </summary>
    public const string AgentRegister = "agent_register";
    public const string AgentRegistered = "agent_registered";
    public const string Heartbeat = "heartbeat";
    public const string HeartbeatAck = "heartbeat_ack";
    public const string OpenData = "open_data";
    public const string ConnectRequest = "connect_request";
    public const string ConnectReady = "connect_ready";
    public const string ConnectError = "connect_error";
    public const string DataBind = "data_bind";
}
