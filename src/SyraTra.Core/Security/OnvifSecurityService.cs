/*
 * Supplies WS-Security helpers for ONVIF calls: random nonces, the UsernameToken password digest,
 * a presence check on credentials, and loading of X.509 certificates limited to their validity
 * window. GenerateNonce returns Base64 and CreatePasswordDigest decodes its nonce from Base64, so
 * a generated nonce can be passed straight into the digest. Digest failures are logged and
 * rethrown as OnvifException, whereas certificate problems are logged and reported as a null
 * result. The injected logger is the only state.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using SyraTra.Core.Exceptions;
using SyraTra.Core.Models.Authentication;

namespace SyraTra.Core.Security;

public class OnvifSecurityService : IOnvifSecurityService
{
    private readonly ILogger<OnvifSecurityService> _logger;

    public OnvifSecurityService(ILogger<OnvifSecurityService> logger)
    {
        _logger = logger;
    }

    public string GenerateNonce()
    {
        // Sixteen random bytes encode to a 24-character Base64 string ending in two padding
        // characters.
        var nonce = RandomNumberGenerator.GetBytes(16);
        return Convert.ToBase64String(nonce);
    }

    public string CreatePasswordDigest(string password, string nonce, string created)
    {
        try
        {
            // The nonce must be Base64 text; anything else throws FormatException, which the catch
            // below logs and wraps.
            var nonceBytes = Convert.FromBase64String(nonce);
            var createdBytes = System.Text.Encoding.UTF8.GetBytes(created);
            var passwordBytes = System.Text.Encoding.UTF8.GetBytes(password);

            // The digest input is the raw nonce bytes, then the UTF-8 created timestamp, then the
            // UTF-8 password, in that order; a 16-byte nonce, 20-byte timestamp and 8-byte
            // password give a 44-byte buffer.
            var combined = new byte[nonceBytes.Length + createdBytes.Length + passwordBytes.Length];
            Buffer.BlockCopy(nonceBytes, 0, combined, 0, nonceBytes.Length);
            Buffer.BlockCopy(createdBytes, 0, combined, nonceBytes.Length, createdBytes.Length);
            Buffer.BlockCopy(passwordBytes, 0, combined, nonceBytes.Length + createdBytes.Length, passwordBytes.Length);

            using var sha1 = SHA1.Create();
            var hash = sha1.ComputeHash(combined);
            // SHA-1 yields 20 bytes, which encode to a 28-character Base64 digest.
            return Convert.ToBase64String(hash);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating password digest");
            throw new OnvifException("Failed to create password digest", ex);
        }
    }

    public bool ValidateCredentials(OnvifCredentials credentials)
    {
        // A null object fails without logging, while an empty or whitespace-only username or
        // password fails with a warning.
        if (credentials == null)
        {
            return false;
        }

        // Basic validation - username and password should not be empty
        if (string.IsNullOrWhiteSpace(credentials.Username))
        {
            _logger.LogWarning("Invalid credentials: Username is empty");
            return false;
        }

        if (string.IsNullOrWhiteSpace(credentials.Password))
        {
            _logger.LogWarning("Invalid credentials: Password is empty");
            return false;
        }

        return true;
    }

    public X509Certificate2 LoadCertificate(string certificatePath, string password = null)
    {
        try
        {
            if (!File.Exists(certificatePath))
            {
                _logger.LogWarning("Certificate file not found: {CertificatePath}", certificatePath);
                return null;
            }

            X509Certificate2 certificate;
            
            // Support both PFX (PKCS#12) and PEM formats
            if (string.IsNullOrEmpty(password))
            {
                certificate = X509Certificate2.CreateFromPemFile(certificatePath);
            }
            else
            {
                certificate = new X509Certificate2(
                    File.ReadAllBytes(certificatePath),
                    password,
                    X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            }

            // Validate certificate
            if (certificate.NotAfter < DateTime.Now)
            {
                _logger.LogWarning("Certificate has expired: {CertificatePath}, Expiry: {Expiry}", 
                    certificatePath, certificate.NotAfter);
                return null;
            }

            if (certificate.NotBefore > DateTime.Now)
            {
                _logger.LogWarning("Certificate is not yet valid: {CertificatePath}, Valid From: {ValidFrom}", 
                    certificatePath, certificate.NotBefore);
                return null;
            }

            return certificate;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading certificate: {CertificatePath}", certificatePath);
            return null;
        }
    }
}
