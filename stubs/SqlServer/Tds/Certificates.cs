// Stand-in for Microsoft SQL Server (not part of the product): the certificate for TLS. On first start
// it makes a small CA and a server certificate for 127.0.0.1 and localhost in the data folder; clients
// trust the CA through ca.pem (on Linux .NET: SSL_CERT_FILE or SSL_CERT_DIR).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SqlServerStandIn.Tds;

public static class Certificates
{
    public static X509Certificate2 LoadOrCreate(string dataFolder, out string caPemPath)
    {
        caPemPath = Path.Combine(dataFolder, "ca.pem");
        string serverPfx = Path.Combine(dataFolder, "server.pfx");
        // Both files are made once and reused at later starts, unlike SQL Server, which makes a
        // fresh self-signed certificate at each start when none is configured. If either file is
        // missing, both are remade, and clients then need the new ca.pem.
        if (!File.Exists(serverPfx) || !File.Exists(caPemPath)) Create(serverPfx, caPemPath);
        return X509CertificateLoader.LoadPkcs12FromFile(serverPfx, null);
    }

    static void Create(string serverPfx, string caPemPath)
    {
        var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
        var notAfter = notBefore.AddYears(5);

        using var caKey = RSA.Create(2048);
        var caRequest = new CertificateRequest("CN=talriNix SQL Server stand-in CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
        using var ca = caRequest.CreateSelfSigned(notBefore, notAfter.AddDays(1));

        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new("1.3.6.1.5.5.7.3.1")], false));
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName(Environment.MachineName);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        using var signed = request.Create(ca, notBefore, notAfter, RandomNumberGenerator.GetBytes(16));
        using var withKey = signed.CopyWithPrivateKey(key);

        File.WriteAllBytes(serverPfx, withKey.Export(X509ContentType.Pfx));
        File.WriteAllText(caPemPath, ca.ExportCertificatePem() + "\n");
    }
}
