using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SolviMex.Tests;

/// <summary>Makes a self-signed RSA certificate with its private key and writes it as a password-protected .pfx
/// to a temp folder, for the tests that sign (no certificate file is kept in the repository).</summary>
public static class TestCertificate
{
    public static (string Path, string Password) Create(string subject = "CN=SolviMex Test")
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        var password = Guid.NewGuid().ToString("N");
        var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"solvimex-test-{Guid.NewGuid():N}.pfx");
        File.WriteAllBytes(path, cert.Export(X509ContentType.Pfx, password));
        return (path, password);
    }
}
