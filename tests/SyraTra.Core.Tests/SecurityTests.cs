/*
 * Checks the security service's nonce generation, its WS-UsernameToken password digest, credential
 * validation and certificate loading from files. Certificates are generated in memory and written
 * into a temporary folder that each test instance creates. Dispose, which xUnit calls after every
 * test, deletes that folder recursively.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging.Abstractions;
using SyraTra.Core.Models.Authentication;
using SyraTra.Core.Security;

namespace SyraTra.Core.Tests;

public class SecurityTests : IDisposable
{
    private readonly OnvifSecurityService _security = new(NullLogger<OnvifSecurityService>.Instance);
    private readonly string _folder = Directory.CreateTempSubdirectory("syratra-certs").FullName;

    [Fact]
    public void Nonce_and_password_digest_follow_ws_usernametoken()
    {
        // A nonce decodes to 16 bytes, and two calls in a row give different values.
        Assert.Equal(16, Convert.FromBase64String(_security.GenerateNonce()).Length);
        Assert.NotEqual(_security.GenerateNonce(), _security.GenerateNonce());

        // Base64(SHA1(01 02 03 04 + "2024-01-01T00:00:00Z" + "admin123")), computed outside .NET
        Assert.Equal("bd4rOaAxt6hj6KVQVEV27UqRp7W=", _security.CreatePasswordDigest("admin123", "AQIDBA==", "2024-01-01T00:00:00Z"));
    }

    [Fact]
    public void Credentials_need_a_username_and_a_password()
    {
        Assert.True(_security.ValidateCredentials(new OnvifCredentials { Username = "admin", Password = "admin123" }));
        // A username of only whitespace is rejected, and so is an empty password.
        Assert.False(_security.ValidateCredentials(new OnvifCredentials { Username = " ", Password = "admin123" }));
        Assert.False(_security.ValidateCredentials(new OnvifCredentials { Username = "admin", Password = "" }));
        // A null credentials object gives false instead of an exception.
        Assert.False(_security.ValidateCredentials(null!));
    }

    [Fact]
    public void Certificates_load_from_pem_and_pfx_and_expired_or_missing_ones_give_null()
    {
        using var rsa = RSA.Create(2048);
        // The same key and request sign both certificates, so the two differ only in their
        // validity window.
        var request = new CertificateRequest("CN=camera", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var valid = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        using var expired = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-10), DateTimeOffset.UtcNow.AddDays(-1));

        // The PEM file holds the certificate followed by the PKCS#8 private key. The loader has to
        // pair them, since HasPrivateKey is asserted.
        var pem = Write("camera.pem", System.Text.Encoding.ASCII.GetBytes(valid.ExportCertificatePem() + "\n" + rsa.ExportPkcs8PrivateKeyPem()));
        using var fromPem = _security.LoadCertificate(pem);
        Assert.Equal(valid.Thumbprint, fromPem.Thumbprint);
        Assert.True(fromPem.HasPrivateKey);

        using var fromPfx = _security.LoadCertificate(Write("camera.pfx", valid.Export(X509ContentType.Pfx, "secret")), "secret");
        Assert.Equal(valid.Thumbprint, fromPfx.Thumbprint);

        // A certificate whose validity ended yesterday loads as null instead of throwing. A path
        // to a file that does not exist does the same.
        Assert.Null(_security.LoadCertificate(Write("expired.pfx", expired.Export(X509ContentType.Pfx, "secret")), "secret"));
        Assert.Null(_security.LoadCertificate(Path.Combine(_folder, "missing.pem")));
    }

    private string Write(string name, byte[] content)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, content);
        return path;
    }

    public void Dispose() => Directory.Delete(_folder, true);
}
