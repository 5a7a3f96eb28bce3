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

namespace SyraTra.Core.Authentication
{
    /// <summary>
    /// Enhanced HTTP Digest authentication implementation
    /// Specifically tuned for ONVIF camera compatibility
    /// </summary>
    public class ImprovedDigestAuthenticator : IAuthenticator
    {
        private readonly ILogger<ImprovedDigestAuthenticator> _logger;
        private readonly HttpClient _httpClient;
        
        public ImprovedDigestAuthenticator(HttpClient httpClient, ILogger<ImprovedDigestAuthenticator> logger)
        {
            _httpClient = httpClient;
            _logger = logger;
        }

        public async Task<AuthenticationHeaderValue?> GetAuthHeaderAsync(HttpRequestMessage request, OnvifCredentials credentials)
        {
            try
            {
                // Try multiple common ONVIF endpoints in order of likelihood
                string[] possibleEndpoints = new[] {
                    request.RequestUri?.ToString() ?? "",
                    $"{request.RequestUri?.GetLeftPart(UriPartial.Authority)}/onvif/device_service",
                    $"{request.RequestUri?.GetLeftPart(UriPartial.Authority)}/onvif/service",
                    $"{request.RequestUri?.GetLeftPart(UriPartial.Authority)}/onvif/services",
                    $"{request.RequestUri?.GetLeftPart(UriPartial.Authority)}/onvif"
                };
                
                // Try each endpoint
                foreach (var endpoint in possibleEndpoints)
                {
                    try
                    {
                        // Make a regular HTTP request to trigger the challenge
                        var challengeRequest = new HttpRequestMessage(HttpMethod.Get, endpoint);
                        
                        // Add additional headers expected by cameras
                        challengeRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/soap+xml"));
                        challengeRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/xml"));
                        challengeRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*", 0.8));
                        
                        // Important: We're testing authentication only, not asking for actual data
                        
                        // Get the challenge
                        var challengeResponse = await _httpClient.SendAsync(challengeRequest);
                        
                        // Only proceed if we get a 401 with WWW-Authenticate
                        if (challengeResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            if (challengeResponse.Headers.WwwAuthenticate.Any())
                            {
                                var challenge = challengeResponse.Headers.WwwAuthenticate.FirstOrDefault(h => h.Scheme.Equals("Digest", StringComparison.OrdinalIgnoreCase))
                                    ?? challengeResponse.Headers.WwwAuthenticate.First();
                                
                                // Only process if it's a Digest challenge
                                if (challenge.Scheme.Equals("Digest", StringComparison.OrdinalIgnoreCase))
                                {
                                    _logger.LogDebug($"Found Digest auth challenge at {endpoint}");
                                    
                                    var challengeUri = request.RequestUri?.PathAndQuery ?? "/";
                                    var parsedChallenge = Rfc2617DigestAuth.ParseChallenge(challenge.Parameter ?? "");
                                    
                                    if (parsedChallenge != null)
                                    {
                                        // Calculate response
                                        var digestResponse = Rfc2617DigestAuth.ComputeResponse(
                                            parsedChallenge,
                                            request.Method.Method,
                                            challengeUri,
                                            credentials.Username,
                                            credentials.Password,
                                            1);
                                        
                                        // Generate the header
                                        var headerValue = Rfc2617DigestAuth.BuildAuthorizationHeader(
                                            parsedChallenge,
                                            digestResponse,
                                            credentials.Username,
                                            challengeUri);
                                        
                                        return new AuthenticationHeaderValue("Digest", headerValue);
                                    }
                                }
                                else
                                {
                                    _logger.LogDebug($"Auth method at {endpoint} is {challenge.Scheme}, not Digest");
                                }
                            }
                            else
                            {
                                // Try parsing the response content for WWW-Authenticate header
                                var content = await challengeResponse.Content.ReadAsStringAsync();
                                
                                if (content.Contains("WWW-Authenticate:") || content.Contains("www-authenticate:"))
                                {
                                    _logger.LogDebug($"Found WWW-Authenticate in response content at {endpoint}, but can't parse it");
                                }
                            }
                        }
                        else if (challengeResponse.IsSuccessStatusCode)
                        {
                            _logger.LogDebug($"Endpoint {endpoint} returned success without authentication");
                        }
                        else
                        {
                            _logger.LogDebug($"Endpoint {endpoint} returned {challengeResponse.StatusCode}");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug($"Error probing {endpoint}: {ex.Message}");
                        // Continue to next endpoint
                    }
                }
                
                _logger.LogWarning("Couldn't find a valid Digest authentication challenge on any endpoint");
                return null; // No digest challenge found, let caller fall back to Basic
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in Digest authentication");
                return null; // Let Basic auth be attempted as fallback
            }
        }

        public void ApplyAuthentication<TClient, TContract>(TClient client, OnvifCredentials credentials) 
            where TClient : ClientBase<TContract> 
            where TContract : class
        {
            // Configure client credentials
            client.ClientCredentials.UserName.UserName = credentials.Username;
            client.ClientCredentials.UserName.Password = credentials.Password;
            client.ClientCredentials.HttpDigest.ClientCredential = new System.Net.NetworkCredential(credentials.Username, credentials.Password);
            
            // SOAP-level Digest Authentication settings
            var binding = client.Endpoint.Binding as BasicHttpBinding;
            if (binding != null)
            {
                // Increase timeouts
                binding.SendTimeout = TimeSpan.FromSeconds(10);
                binding.ReceiveTimeout = TimeSpan.FromSeconds(10);
                
                // Configure for digest auth
                binding.Security.Mode = BasicHttpSecurityMode.TransportCredentialOnly;
                binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Digest;
                
                // Ensure auth info isn't stripped by proxies
                binding.Security.Transport.ProxyCredentialType = HttpProxyCredentialType.None;
                
                // Allow credential flow
                binding.AllowCookies = true;
            }
        }
    }
}
