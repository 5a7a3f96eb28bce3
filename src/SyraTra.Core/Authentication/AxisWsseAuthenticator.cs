using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Net.Http.Headers;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;
using System.Xml;
using SyraTra.Core.Models.Authentication;

namespace SyraTra.Core.Authentication;

/// <summary>
/// WS-Security UsernameToken authenticator specifically designed for Axis cameras
/// </summary>
public class AxisWsseAuthenticator : IWsseAuthenticator
{
    public Task<AuthenticationHeaderValue?> GetAuthHeaderAsync(HttpRequestMessage request, OnvifCredentials credentials)
    {
        // For WS-Security, the authentication is in the SOAP header, not HTTP header
        // Return null to indicate that no HTTP header is needed (credentials are in SOAP header)
        return Task.FromResult<AuthenticationHeaderValue?>(null);
    }

    /// <summary>
    /// Each call adds another behavior. The behaviors collection is keyed by type, so applying this
    /// twice to the same client throws. It must run before the client opens, because client
    /// behaviors are applied when the channel factory opens.
    /// </summary>
    public void ApplyAuthentication<TClient, TContract>(TClient client, OnvifCredentials credentials)
        where TClient : System.ServiceModel.ClientBase<TContract>
        where TContract : class
    {
        // Add the custom endpoint behavior that handles WSSE authentication
        client.Endpoint.EndpointBehaviors.Add(new AxisWsseEndpointBehavior(credentials));
    }

    /// <summary>
    /// Each call gets a new Guid-based nonce, and the timestamps have whole-second precision.
    /// </summary>
    public string GenerateWsseSecurityHeader(OnvifCredentials credentials)
    {
        // Generate timestamp in XMLDATETIME format with 'Z' suffix
        string created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        // Expires is five minutes after Created; for example, a Created of 10:00:00Z gives an
        // Expires of 10:05:00Z.
        string expires = DateTime.UtcNow.AddMinutes(5).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        
        // For Axis cameras, we use plain password text (not digest)
        return $@"
<wsse:Security xmlns:wsse=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd"" 
    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
  <wsu:Timestamp wsu:Id=""Timestamp-1"">
    <wsu:Created>{created}</wsu:Created>
    <wsu:Expires>{expires}</wsu:Expires>
  </wsu:Timestamp>
  <wsse:UsernameToken wsu:Id=""UsernameToken-1"">
    <wsse:Username>{System.Security.SecurityElement.Escape(credentials.Username)}</wsse:Username>
    <wsse:Password Type=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText"">{System.Security.SecurityElement.Escape(credentials.Password)}</wsse:Password>
    <wsse:Nonce EncodingType=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary"">{Convert.ToBase64String(Guid.NewGuid().ToByteArray())}</wsse:Nonce>
    <wsu:Created>{created}</wsu:Created>
  </wsse:UsernameToken>
</wsse:Security>";
    }
}

/// <summary>
/// Endpoint behavior that adds WSSE authentication to SOAP messages
/// </summary>
internal class AxisWsseEndpointBehavior : IEndpointBehavior
{
    private readonly OnvifCredentials _credentials;
    
    public AxisWsseEndpointBehavior(OnvifCredentials credentials)
    {
        _credentials = credentials;
    }
    
    public void AddBindingParameters(ServiceEndpoint endpoint, System.ServiceModel.Channels.BindingParameterCollection bindingParameters) 
    {
        // Nothing needed for this behavior
    }
    
    public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
    {
        // One inspector is added per client runtime, and each uses the credentials captured when
        // the behavior was created.
        clientRuntime.ClientMessageInspectors.Add(new AxisWsseMessageInspector(_credentials));
    }
    
    public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) 
    {
        // Nothing needed for this behavior
    }
    
    public void Validate(ServiceEndpoint endpoint) 
    {
        // Nothing needed for this behavior
    }
}

/// <summary>
/// Message inspector that adds WSSE authentication headers to SOAP messages
/// </summary>
internal class AxisWsseMessageInspector : IClientMessageInspector
{
    private readonly OnvifCredentials _credentials;
    private readonly AxisWsseAuthenticator _authenticator;
    
    public AxisWsseMessageInspector(OnvifCredentials credentials)
    {
        _credentials = credentials;
        _authenticator = new AxisWsseAuthenticator();
    }
    
    public void AfterReceiveReply(ref Message reply, object correlationState)
    {
        // Nothing needed after receiving reply
    }
    
    /// <summary>
    /// This runs for every outgoing message, so every request and every retry carries a new nonce
    /// and new timestamps.
    /// </summary>
    public object? BeforeSendRequest(ref Message request, IClientChannel channel)
    {
        // Generate WSSE header
        string wsseHeader = _authenticator.GenerateWsseSecurityHeader(_credentials);
        
        // Parse the WSSE XML
        var doc = new XmlDocument();
        // The username and password are escaped, so characters such as & and < cannot break this
        // parse. The header below is rebuilt from the parsed children with mustUnderstand set, so
        // the device must process it or return a fault.
        doc.LoadXml(wsseHeader);
        
        // Create a message header
        var header = MessageHeader.CreateHeader(
            "Security", 
            "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd", 
            doc.DocumentElement!.ChildNodes.Cast<XmlNode>().ToArray(), 
            true);

        // Add the header to the request
        request.Headers.Add(header);
        
        // AfterReceiveReply does nothing, so no correlation state is passed to it.
        return null;
    }
}
