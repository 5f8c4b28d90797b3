// Stand-in for the design server's TLS certificate: a self-signed certificate for localhost
// (and 127.0.0.1), made once and kept in the given folder as localhost.pfx (used by Kestrel) and
// localhost.crt (the public part, to be trusted by the machine).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace FinchServer;

static class Certificate
{
    public const string CrtName = "localhost.crt";

    public static X509Certificate2 LoadOrCreate(string directory)
    {
        var pfxPath = Path.Combine(directory, "localhost.pfx");
        var crtPath = Path.Combine(directory, CrtName);
        if (!File.Exists(pfxPath) || !File.Exists(crtPath))
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            // Self-signed: it is its own authority, so the machine trusts it as a root.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            File.WriteAllBytes(pfxPath, created.Export(X509ContentType.Pfx));
            File.WriteAllText(crtPath, created.ExportCertificatePem() + "\n");
        }
        return X509CertificateLoader.LoadPkcs12FromFile(pfxPath, null);
    }
}
