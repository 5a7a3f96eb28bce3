using System.Globalization;
using System.Net.Http.Headers;
using System.ServiceModel;
using System.Xml.Linq;
using Microsoft.Extensions.Logging.Abstractions;
using SyraTra.Core.Models.Authentication;
using SyraTra.Core.Security;

namespace SyraTra.Core.Authentication;

/// <summary>
/// Standard WS-UsernameToken authenticator (PasswordDigest), the default of every ONVIF service
/// </summary>
public class WsseAuthenticator : IWsseAuthenticator
{
    internal static readonly XNamespace Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    internal static readonly XNamespace Wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
    internal const string PasswordDigestType = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest";
    internal const string PasswordTextType = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText";
    private const string Base64EncodingType = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary";

    private readonly OnvifSecurityService _security = new(NullLogger<OnvifSecurityService>.Instance);

    /// <summary>
    /// Returns null: the credentials travel in the SOAP header
    /// </summary>
    public Task<AuthenticationHeaderValue?> GetAuthHeaderAsync(HttpRequestMessage request, OnvifCredentials credentials)
    {
        return Task.FromResult<AuthenticationHeaderValue?>(null);
    }

    /// <summary>
    /// Puts the WS-Security header into each request of a WCF client
    /// </summary>
    public void ApplyAuthentication<TClient, TContract>(TClient client, OnvifCredentials credentials)
        where TClient : ClientBase<TContract>
        where TContract : class
    {
        // The lambda runs once per request, so every message gets a new nonce and time. Calling
        // this twice on one client adds two inspectors, and each request then carries two Security
        // headers.
        client.Endpoint.EndpointBehaviors.Add(new MessageInspectorEndpointBehavior(
            new WsseHeaderMessageInspector(() => GenerateWsseSecurityHeader(credentials))));
    }

    /// <summary>
    /// Generates a wsse:Security header with a UsernameToken whose PasswordDigest is
    /// Base64(SHA1(nonce bytes + Created + Password)), with a fresh nonce and the UTC time
    /// </summary>
    public virtual string GenerateWsseSecurityHeader(OnvifCredentials credentials)
    {
        var nonce = _security.GenerateNonce();
        // The digest is computed over this exact string, and the same string is sent in Created,
        // so the two must stay identical. The invariant culture keeps the digits and separators
        // independent of the thread culture.
        var created = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        var digest = _security.CreatePasswordDigest(credentials.Password, nonce, created);

        return BuildSecurityHeader(credentials.Username,
            new XElement(Wsse + "Password", new XAttribute("Type", PasswordDigestType), digest),
            new XElement(Wsse + "Nonce", new XAttribute("EncodingType", Base64EncodingType), nonce),
            new XElement(Wsu + "Created", created));
    }

    /// <summary>
    /// Builds a wsse:Security element holding a UsernameToken, with its prefixes declared
    /// </summary>
    internal static string BuildSecurityHeader(string username, params XElement[] tokenContent)
    {
        // The prefixes are declared on the root so the string loads on its own in an XmlDocument;
        // DisableFormatting keeps it on one line.
        return new XElement(Wsse + "Security",
            new XAttribute(XNamespace.Xmlns + "wsse", Wsse),
            new XAttribute(XNamespace.Xmlns + "wsu", Wsu),
            new XElement(Wsse + "UsernameToken",
                new XElement(Wsse + "Username", username),
                tokenContent)).ToString(SaveOptions.DisableFormatting);
    }
}

/// <summary>
/// Axis authenticator with the plainest UsernameToken: the user name and a PasswordText password, no timestamp
/// </summary>
public class SimplifiedAxisAuthenticator : WsseAuthenticator
{
    /// <summary>
    /// Generates a wsse:Security header with the user name and a PasswordText password
    /// </summary>
    public override string GenerateWsseSecurityHeader(OnvifCredentials credentials)
    {
        // With no Nonce or Created, the header is the same on every request and the password is
        // sent as written.
        return BuildSecurityHeader(credentials.Username,
            new XElement(Wsse + "Password",
                new XAttribute("Type", PasswordTextType), credentials.Password));
    }
}
