using System.Xml.Linq;
using SyraTra.Core.Models.Authentication;

namespace SyraTra.Core.Authentication;

/// <summary>
/// Puts an authenticator's WS-Security header into the soap:Header of a SOAP envelope
/// </summary>
internal static class WsseSoapHeader
{
    /// <summary>
    /// Returns the envelope with the WS-Security header of an IWsseAuthenticator inside its soap:Header;
    /// for any other authenticator the envelope stays as it is
    /// </summary>
    public static string AddTo(string soapEnvelope, IAuthenticator authenticator, OnvifCredentials credentials)
    {
        if (authenticator is not IWsseAuthenticator wsseAuthenticator)
        {
            return soapEnvelope;
        }

        var envelope = XElement.Parse(soapEnvelope);
        var header = envelope.Element(envelope.Name.Namespace + "Header");
        if (header == null)
        {
            header = new XElement(envelope.Name.Namespace + "Header");
            envelope.AddFirst(header);
        }
        header.Add(XElement.Parse(wsseAuthenticator.GenerateWsseSecurityHeader(credentials)));
        return envelope.ToString();
    }
}
