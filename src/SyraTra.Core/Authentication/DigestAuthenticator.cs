using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using Microsoft.Extensions.Logging;
using SyraTra.Core.Models.Authentication;
using System.Net.Sockets;

namespace SyraTra.Core.Authentication
{
    /// <summary>
    /// HTTP Digest authentication implementation
    /// </summary>
    public class DigestAuthenticator : IAuthenticator
    {
        private readonly HttpClient _httpClient;
        
        public DigestAuthenticator(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public async Task<AuthenticationHeaderValue?> GetAuthHeaderAsync(HttpRequestMessage request, OnvifCredentials credentials)
        {
            try
            {
                // First make a regular request to get the digest challenge
                var challengeRequest = new HttpRequestMessage(HttpMethod.Get, request.RequestUri);
                
                // Add headers that cameras expect
                challengeRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/soap+xml"));
                challengeRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/xml"));
                challengeRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*", 0.8));
                
                HttpResponseMessage challengeResponse;
                try
                {
                    challengeResponse = await _httpClient.SendAsync(challengeRequest);
                }
                catch (HttpRequestException httpEx) when (httpEx.InnerException is SocketException socketEx)
                {
                    // Handle specific socket errors gracefully
                    var errorCode = socketEx.SocketErrorCode;
                    var errorMessage = errorCode switch
                    {
                        SocketError.ConnectionRefused => 
                            $"Connection refused to {request.RequestUri?.Host}:{request.RequestUri?.Port}. Camera may be offline or port incorrect.",
                        SocketError.HostUnreachable => 
                            $"Host {request.RequestUri?.Host} is unreachable. Check network connectivity.",
                        SocketError.TimedOut => 
                            $"Connection timeout to {request.RequestUri?.Host}. Camera may be slow or network congested.",
                        _ => 
                            $"Network error: {socketEx.Message}"
                    };
                    
                    throw new InvalidOperationException($"Digest auth failed with {errorMessage}", httpEx);
                }
                catch (TaskCanceledException tcEx)
                {
                    throw new InvalidOperationException($"Digest auth timeout for {request.RequestUri?.Host}", tcEx);
                }
                
                if (challengeResponse.StatusCode != System.Net.HttpStatusCode.Unauthorized)
                {
                    // If not unauthorized, the camera might accept requests without authentication
                    if (challengeResponse.IsSuccessStatusCode)
                    {
                        return null;
                    }
                    
                    // If neither success nor unauthorized, something is wrong
                    throw new InvalidOperationException($"Server returned {challengeResponse.StatusCode} instead of 401 Unauthorized");
                }
                
                // Check if there's a WWW-Authenticate header
                if (challengeResponse.Headers.WwwAuthenticate.Count == 0)
                {
                    // Perhaps we need some info from the response body
                    var contentString = await challengeResponse.Content.ReadAsStringAsync();
                    
                    // This could be a camera that doesn't follow standard authentication
                    if (contentString.Contains("WWW-Authenticate:") || contentString.Contains("www-authenticate:"))
                    {
                        return null; // Let the caller use Basic auth as fallback
                    }
                    
                    throw new InvalidOperationException($"No WWW-Authenticate header in response from {request.RequestUri}");
                }
                
                // Get the authentication challenge
                var authChallenge = challengeResponse.Headers.WwwAuthenticate.FirstOrDefault(h => h.Scheme.Equals("Digest", StringComparison.OrdinalIgnoreCase))
                    ?? challengeResponse.Headers.WwwAuthenticate.First();
                
                if (!authChallenge.Scheme.Equals("Digest", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException($"Authentication type is not Digest but {authChallenge.Scheme}");
                }
                
                // Parse the header into a proper challenge
                var parameters = authChallenge.Parameter ?? "";
                
                // Extract the URI path for the digest calculation
                string uri = request.RequestUri.PathAndQuery;
                
                // Parse the challenge
                var challenge = Rfc2617DigestAuth.ParseChallenge(parameters);
                
                if (challenge == null)
                {
                    throw new InvalidOperationException($"Failed to parse Digest challenge from {request.RequestUri}");
                }
                
                // Compute proper response
                var response = Rfc2617DigestAuth.ComputeResponse(
                    challenge,
                    request.Method.Method, // GET, POST, etc.
                    uri,                   // Path
                    credentials.Username,  // Username
                    credentials.Password,  // Password
                    1);                    // nonce-count
                
                // Build the authorization header
                var header = Rfc2617DigestAuth.BuildAuthorizationHeader(
                    challenge,
                    response,
                    credentials.Username,
                    uri);
                
                // Return the final header
                return new AuthenticationHeaderValue("Digest", header);
            }
            catch (InvalidOperationException ex)
            {
                // Re-throw with more context
                throw new InvalidOperationException($"Digest auth failed: {ex.Message}", ex);
            }
            catch (Exception ex)
            {
                // Wrap any other exceptions
                throw new InvalidOperationException($"Digest auth failed with {ex.GetType().Name}: {ex.Message}", ex);
            }
        }

        public void ApplyAuthentication<TClient, TContract>(TClient client, OnvifCredentials credentials) 
            where TClient : ClientBase<TContract> 
            where TContract : class
        {
            // Configure for digest authentication
            client.ClientCredentials.UserName.UserName = credentials.Username;
            client.ClientCredentials.UserName.Password = credentials.Password;
            client.ClientCredentials.HttpDigest.ClientCredential = new System.Net.NetworkCredential(credentials.Username, credentials.Password);
            
            // SOAP-level Digest Authentication
            // This is needed for cameras that require Digest auth at the SOAP level
            
            // Get the binding
            var binding = client.Endpoint.Binding as BasicHttpBinding;
            if (binding != null)
            {
                // Increase timeouts
                binding.SendTimeout = TimeSpan.FromSeconds(10);
                binding.ReceiveTimeout = TimeSpan.FromSeconds(10);
                
                // SOAP Digest authentication configuration
                binding.Security.Mode = BasicHttpSecurityMode.TransportCredentialOnly;
                binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Digest;
                
                // Ensure authentication info isn't stripped by proxies
                binding.Security.Transport.ProxyCredentialType = HttpProxyCredentialType.None;
                
                // Make message formatting match camera expectations
                binding.AllowCookies = true;
            }
        }
    }
}
