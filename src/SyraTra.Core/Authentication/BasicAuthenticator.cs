using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using Microsoft.Extensions.Logging;
using System.Net.Http.Headers;
using SyraTra.Core.Models.Authentication;

namespace SyraTra.Core.Authentication;

/// <summary>
/// Implements HTTP Basic authentication for ONVIF services.
/// This is the simplest form of authentication that some ONVIF devices may require.
/// </summary>
public class BasicAuthenticator : IAuthenticator
{
    /// <summary>
    /// Generates authentication header for HTTP Basic authentication
    /// </summary>
    public Task<AuthenticationHeaderValue?> GetAuthHeaderAsync(HttpRequestMessage request, OnvifCredentials credentials)
    {
        // For Basic Auth, we combine username:password and Base64 encode
        var authString = credentials.Username + ":" + credentials.Password;
        // A null username or password is concatenated as empty. For example, "admin:pass" encodes
        // to "YWRtaW46cGFzcw==".
        var authBytes = Encoding.UTF8.GetBytes(authString);
        var base64Auth = Convert.ToBase64String(authBytes);
        
        // Create the auth header
        var authHeader = new AuthenticationHeaderValue("Basic", base64Auth);
        
        return Task.FromResult<AuthenticationHeaderValue?>(authHeader);
    }
    
    /// <summary>
    /// Applies basic authentication to a WCF service client
    /// </summary>
    public void ApplyAuthentication<TClient, TContract>(TClient client, OnvifCredentials credentials)
        where TClient : ClientBase<TContract>
        where TContract : class
    {
        // Configure HTTP Basic authentication for WCF clients
        client.ClientCredentials.UserName.UserName = credentials.Username;
        client.ClientCredentials.UserName.Password = credentials.Password;
        
        // Set HTTP Basic as the authentication scheme
        var binding = client.Endpoint.Binding as BasicHttpBinding;
        // The as-cast also matches subclasses, such as the binding OnvifSoapClient builds. Any
        // other binding keeps its own security settings and only receives the credentials set
        // above.
        if (binding != null)
        {
            // TransportCredentialOnly sends the credentials in the HTTP header without requiring
            // HTTPS, so plain http endpoints still work.
            binding.Security.Mode = BasicHttpSecurityMode.TransportCredentialOnly;
            // This replaces the Digest credential type set by OnvifSoapClient.CreateBinding,
            // because CreateClient applies authentication after the binding is built.
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
        }
    }
}
