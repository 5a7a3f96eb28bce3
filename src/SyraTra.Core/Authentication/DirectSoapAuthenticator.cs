using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.ServiceModel;
using Microsoft.Extensions.Logging;
using SyraTra.Core.Models.Authentication;

namespace SyraTra.Core.Authentication
{
    /// <summary>
    /// Authenticator that applies Basic authentication directly to SOAP requests.
    /// This should only be used as a fallback when token-based authentication fails.
    /// </summary>
    public class DirectSoapAuthenticator : IAuthenticator
    {
        private readonly ILogger<DirectSoapAuthenticator> _logger;
        
        public DirectSoapAuthenticator(ILogger<DirectSoapAuthenticator> logger)
        {
            _logger = logger;
        }
        
        public Task<AuthenticationHeaderValue?> GetAuthHeaderAsync(HttpRequestMessage request, OnvifCredentials credentials)
        {
            // Use simple Basic auth with exact header format
            var authBytes = Encoding.UTF8.GetBytes($"{credentials.Username}:{credentials.Password}");
            var authHeader = Convert.ToBase64String(authBytes);
            var authHeaderValue = new AuthenticationHeaderValue("Basic", authHeader);
            
            // Use appropriate SOAP content type based on version
            var contentType = credentials.SoapVersion == OnvifSoapVersion.Soap11 
                ? "text/xml" 
                : "application/soap+xml";
                
            request.Headers.TryAddWithoutValidation("Content-Type", $"{contentType}; charset=utf-8");
            
            if (request.Content != null)
            {
                request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
                request.Content.Headers.ContentType.CharSet = "utf-8";
            }
            
            _logger.LogDebug("DirectSoapAuthenticator added Basic auth header and explicit Content-Type: {ContentType}", contentType);
            
            return Task.FromResult<AuthenticationHeaderValue?>(authHeaderValue);
        }

        public void ApplyAuthentication<TClient, TContract>(TClient client, OnvifCredentials credentials) 
            where TClient : ClientBase<TContract> 
            where TContract : class
        {
            _logger?.LogInformation("Applying DirectSoapAuthenticator to SOAP client with Basic auth");
            
            // Set client credentials
            client.ClientCredentials.UserName.UserName = credentials.Username;
            client.ClientCredentials.UserName.Password = credentials.Password;
            
            _logger?.LogDebug("Applied Basic auth to SOAP client with credentials: {Username}", credentials.Username);
        }
    }
}
