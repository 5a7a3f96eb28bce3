using System.Security.Cryptography.X509Certificates;
using SyraTra.Core.Models.Authentication;

namespace SyraTra.Core.Security;

/// <summary>
/// Service for handling ONVIF security operations including WS-UsernameToken and X.509 certificates
/// </summary>
public interface IOnvifSecurityService
{
    /// <summary>
    /// Generates a random nonce for WS-UsernameToken authentication
    /// </summary>
    /// <returns>Base64 encoded random nonce</returns>
    string GenerateNonce();

    /// <summary>
    /// Creates a WS-UsernameToken password digest
    /// </summary>
    /// <param name="password">Password to hash</param>
    /// <param name="nonce">Nonce value</param>
    /// <param name="created">Created timestamp</param>
    /// <returns>Base64 encoded password digest</returns>
    string CreatePasswordDigest(string password, string nonce, string created);

    /// <summary>
    /// Validates OnvifCredentials
    /// </summary>
    /// <param name="credentials">Credentials to validate</param>
    /// <returns>True if credentials are valid</returns>
    bool ValidateCredentials(OnvifCredentials credentials);

    /// <summary>
    /// Loads an X.509 certificate from file
    /// </summary>
    /// <param name="certificatePath">Path to certificate file</param>
    /// <param name="password">Certificate password if required</param>
    /// <returns>Loaded certificate</returns>
    /// <exception cref="ArgumentNullException">Thrown when certificatePath is null</exception>
    /// <exception cref="FileNotFoundException">Thrown when certificate file is not found</exception>
    X509Certificate2 LoadCertificate(string certificatePath, string? password = null);
}
