using System.Net.Http.Headers;
using System.ServiceModel;
using SyraTra.Core.Models.Authentication;

namespace SyraTra.Core.Authentication;

/// <summary>
/// An authentication method for ONVIF requests, over raw HTTP and through WCF clients
/// </summary>
public interface IAuthenticator
{
    /// <summary>
    /// Gets the HTTP Authorization header for a request, or null when the method sends none
    /// </summary>
    Task<AuthenticationHeaderValue?> GetAuthHeaderAsync(HttpRequestMessage request, OnvifCredentials credentials);

    /// <summary>
    /// Applies the authentication method to a WCF client
    /// </summary>
    void ApplyAuthentication<TClient, TContract>(TClient client, OnvifCredentials credentials)
        where TClient : ClientBase<TContract>
        where TContract : class;
}

/// <summary>
/// An authentication method that sends a WS-Security header inside the SOAP envelope
/// </summary>
public interface IWsseAuthenticator : IAuthenticator
{
    /// <summary>
    /// Generates the wsse:Security header element as an XML string that parses on its own
    /// </summary>
    string GenerateWsseSecurityHeader(OnvifCredentials credentials);
}
