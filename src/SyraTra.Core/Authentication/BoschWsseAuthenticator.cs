using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Net.Http.Headers;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Security.Cryptography;
using System.Text;
using SyraTra.Core.Models.Authentication;

namespace SyraTra.Core.Authentication;

/// <summary>
/// Bosch-specific WSSE authenticator that handles PasswordDigest format required by Bosch devices.
/// </summary>
public class BoschWsseAuthenticator : IWsseAuthenticator
{
    private readonly ILogger<BoschWsseAuthenticator>? _logger;
    /// <summary>
    /// This stays null until SetCameraTime is called. While it is null, every projected camera time
    /// below is also null, and the local UTC clock is used instead.
    /// </summary>
    private DateTime? _cameraTime;
    private DateTime _cameraTimeSetAt;

    public BoschWsseAuthenticator()
    {
    }

    public BoschWsseAuthenticator(ILogger<BoschWsseAuthenticator> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// No HTTP header is produced; the credentials travel in the SOAP Security header.
    /// </summary>
    public Task<AuthenticationHeaderValue?> GetAuthHeaderAsync(HttpRequestMessage request, OnvifCredentials credentials)
    {
        return Task.FromResult<AuthenticationHeaderValue?>(null);
    }

    public void ApplyAuthentication<TClient, TContract>(TClient client, OnvifCredentials credentials)
        where TClient : ClientBase<TContract>
        where TContract : class
    {
        // The camera time is projected once, at this call, as the reported time plus the local
        // time elapsed since it was set. For example, a camera time of 10:00:00 recorded at local
        // 09:58:00 and applied at 09:58:30 gives 10:00:30.
        client.Endpoint.EndpointBehaviors.Add(new BoschWsseEndpointBehavior(credentials, _cameraTime + (DateTime.UtcNow - _cameraTimeSetAt), _logger));
    }
    
    public void SetCameraTime(DateTime cameraTime)
    {
        _cameraTime = cameraTime;
        // This is stored alongside the camera time so that later calls can advance it by the local
        // elapsed time.
        _cameraTimeSetAt = DateTime.UtcNow;
        _logger?.LogDebug("Camera time set to {Time}", cameraTime);
    }

    /// <summary>
    /// The interface call never passes an override time, so it always uses the camera time or the
    /// local time.
    /// </summary>
    string IWsseAuthenticator.GenerateWsseSecurityHeader(OnvifCredentials credentials)
    {
        return GenerateWsseSecurityHeader(credentials);
    }

    /// <summary>
    /// Generates a WSSE Security header with PasswordDigest format for Bosch devices.
    /// Uses camera-synchronized time when available.
    /// </summary>
    public string GenerateWsseSecurityHeader(OnvifCredentials credentials, DateTime? overrideTime = null)
    {
        // Use provided time, or camera time (as set, moved on since) if available, otherwise use UTC now
        var timestamp = overrideTime?.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) 
            ?? (_cameraTime + (DateTime.UtcNow - _cameraTimeSetAt))?.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) 
            ?? DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        
        // Generate a random nonce
        var nonce = GenerateNonce();
        
        // CRITICAL: For Bosch devices, password digest formula MUST be:
        // BASE64(SHA1(BASE64DECODE(nonce) + created + password))
        // Note: password is NOT base64 encoded in the digest calculation
        var passwordDigest = GeneratePasswordDigest(nonce, timestamp, credentials.Password);
        
        // The timestamp above is formatted as given, with a literal Z, so an override time must
        // already be UTC. Only Created and the nonce are logged, not the digest.
        _logger?.LogDebug("Generated WSSE: Created={Created}, Nonce={Nonce}", timestamp, nonce);
        
        // Created must carry exactly the timestamp string that went into the digest. Otherwise the
        // digest the device recomputes will not match.
        return $@"<Security s:mustUnderstand=""1"" xmlns=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd"" xmlns:s=""http://www.w3.org/2003/05/soap-envelope"">
    <UsernameToken>
        <Username>{System.Security.SecurityElement.Escape(credentials.Username)}</Username>
        <Password Type=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest"">{passwordDigest}</Password>
        <Nonce EncodingType=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary"">{nonce}</Nonce>
        <Created xmlns=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">{timestamp}</Created>
    </UsernameToken>
</Security>";
    }

    private static string GenerateNonce()
    {
        using var rng = RandomNumberGenerator.Create();
        // The 16 bytes encode to 24 Base64 characters ending in "==".
        var nonceBytes = new byte[16]; // 128-bit nonce
        rng.GetBytes(nonceBytes);
        return Convert.ToBase64String(nonceBytes);
    }
    
    /// <summary>
    /// Generates password digest using the correct Bosch formula:
    /// BASE64(SHA1(BASE64DECODE(nonce) + created + password))
    /// </summary>
    private static string GeneratePasswordDigest(string nonce, string created, string password)
    {
        // Decode the base64 nonce to get raw bytes
        var nonceBytes = Convert.FromBase64String(nonce);
        // UTF-8 encode the created timestamp  
        var createdBytes = Encoding.UTF8.GetBytes(created);
        // UTF-8 encode the password (NOT base64 decoded - this is critical!)
        var passwordBytes = Encoding.UTF8.GetBytes(password);
        
        // Concatenate: nonce (raw) + created (utf8) + password (utf8)
        var combined = new byte[nonceBytes.Length + createdBytes.Length + passwordBytes.Length];
        // The order is nonce, then created, then password. For example, 16 nonce bytes plus 24
        // timestamp bytes plus an 8-byte password give 48 bytes to hash.
        Buffer.BlockCopy(nonceBytes, 0, combined, 0, nonceBytes.Length);
        Buffer.BlockCopy(createdBytes, 0, combined, nonceBytes.Length, createdBytes.Length);
        Buffer.BlockCopy(passwordBytes, 0, combined, nonceBytes.Length + createdBytes.Length, passwordBytes.Length);
        
        // SHA1 hash then base64 encode
        using var sha1 = SHA1.Create();
        var hash = sha1.ComputeHash(combined);
        // SHA-1 yields 20 bytes, which encode to 28 Base64 characters.
        return Convert.ToBase64String(hash);
    }
}
