using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MeldeDex.Core.Models;

namespace MeldeDex.Core.Storage;

/// <summary>Makes the mTLS client certificate: a new local CA, and a client certificate it signs.</summary>
public static class ClientCertificates
{
    public static readonly TimeSpan ClientValidity = TimeSpan.FromDays(365);
    public static readonly TimeSpan CaValidity = TimeSpan.FromDays(730);

    /// <summary>Generates a new CA and client certificate; the client's .pfx is protected with <paramref name="password"/>.</summary>
    public static ClientCertificateRecord Generate(string password)
    {
        if (string.IsNullOrEmpty(password))
            throw new ArgumentException("Choose a password for the certificate.", nameof(password));

        var now = DateTimeOffset.UtcNow;
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var caRequest = new CertificateRequest("CN=MeldeDex local CA", caKey, HashAlgorithmName.SHA256);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
        using var ca = caRequest.CreateSelfSigned(now.AddMinutes(-5), now + CaValidity);

        using var clientKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=MeldeDex client", clientKey, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.2")], false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        var expires = now + ClientValidity;
        using var signed = request.Create(ca, now.AddMinutes(-5), expires, RandomNumberGenerator.GetBytes(16));
        using var client = signed.CopyWithPrivateKey(clientKey);

        return new ClientCertificateRecord
        {
            ClientPfx = client.Export(X509ContentType.Pkcs12, password),
            CaCertificate = ca.Export(X509ContentType.Cert),
            Thumbprint = client.Thumbprint,
            CreatedUtc = now,
            ExpiresUtc = new DateTimeOffset(client.NotAfter.ToUniversalTime()),
        };
    }

    /// <summary>Writes the client .pfx to <paramref name="pfxPath"/>, and the CA as meldedex.cer and
    /// meldedex.pem in the same folder. Returns the three paths.</summary>
    public static IReadOnlyList<string> Export(ClientCertificateRecord record, string pfxPath)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(pfxPath))!;
        var cer = Path.Combine(folder, "meldedex.cer");
        var pem = Path.Combine(folder, "meldedex.pem");
        File.WriteAllBytes(pfxPath, record.ClientPfx);
        File.WriteAllBytes(cer, record.CaCertificate);
        File.WriteAllText(pem, PemEncoding.WriteString("CERTIFICATE", record.CaCertificate) + "\n");
        return [pfxPath, cer, pem];
    }
}
