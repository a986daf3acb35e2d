namespace MeldeDex.Core.Models;

/// <summary>The Settings tab's part of the configuration.</summary>
public sealed partial class ConfigStore
{
    /// <summary>When true the proxy asks every client for a certificate signed by <see cref="ClientCertificate"/>'s CA.</summary>
    public bool RequireMtls { get; set; }

    /// <summary>The mTLS client certificate and its local CA; null until one is generated.</summary>
    public ClientCertificateRecord? ClientCertificate { get; set; }
}

/// <summary>A client certificate (PKCS#12, protected by the password chosen when it was made)
/// and the certificate of the local CA that signed it.</summary>
public sealed class ClientCertificateRecord
{
    /// <summary>
    /// Empty until a certificate is generated. This record holds no password, so opening the
    /// PKCS#12 needs the one chosen when it was made.
    /// </summary>
    public byte[] ClientPfx { get; set; } = [];
    /// <summary>
    /// The CA certificate that client certificates are checked against when RequireMtls is on.
    /// </summary>
    public byte[] CaCertificate { get; set; } = [];
    public string Thumbprint { get; set; } = "";
    public DateTimeOffset CreatedUtc { get; set; }
    public DateTimeOffset ExpiresUtc { get; set; }
}
