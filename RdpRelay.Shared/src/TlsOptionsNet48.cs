#if NETFRAMEWORK
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace System.Net.Security;

// net48 nie ma opcji uwierzytelniania SslStream ani przeciążeń (options, ct) — minimalny
// odpowiednik tylko dla tego, czego używa TlsHelper.

internal sealed class SslServerAuthenticationOptions
{
    public X509Certificate? ServerCertificate { get; set; }
    public bool ClientCertificateRequired { get; set; }
    public SslProtocols EnabledSslProtocols { get; set; }
}

internal sealed class SslClientAuthenticationOptions
{
    public string TargetHost { get; set; } = "";
    public SslProtocols EnabledSslProtocols { get; set; }
}

internal static class SslStreamNet48Extensions
{
    public static Task AuthenticateAsServerAsync(this SslStream ssl, SslServerAuthenticationOptions opts, CancellationToken ct) =>
        ssl.AuthenticateAsServerAsync(opts.ServerCertificate, opts.ClientCertificateRequired, opts.EnabledSslProtocols, false);

    public static Task AuthenticateAsClientAsync(this SslStream ssl, SslClientAuthenticationOptions opts, CancellationToken ct) =>
        ssl.AuthenticateAsClientAsync(opts.TargetHost, null, opts.EnabledSslProtocols, false);
}
#endif
