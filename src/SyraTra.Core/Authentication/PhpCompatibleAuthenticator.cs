using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.Extensions.Logging;
using SyraTra.Core.Models.Authentication;

namespace SyraTra.Core.Authentication
{
    /// <summary>
    /// Authenticator that builds WSSE headers in the same way as a PHP implementation
    /// </summary>
    public class PhpCompatibleAuthenticator : IWsseAuthenticator
    {
        private readonly ILogger<PhpCompatibleAuthenticator> _logger;

        /// <summary>
        /// Initializes a new instance of the PhpCompatibleAuthenticator class
        /// </summary>
        /// <param name="logger">The logger instance</param>
        public PhpCompatibleAuthenticator(ILogger<PhpCompatibleAuthenticator> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Gets the authentication header for HTTP requests
        /// </summary>
        public Task<AuthenticationHeaderValue?> GetAuthHeaderAsync(HttpRequestMessage request, OnvifCredentials credentials)
        {
            // PHP-style WSSE doesn't use HTTP headers
            return Task.FromResult<AuthenticationHeaderValue?>(null);
        }

        /// <summary>
        /// Applies authentication to an ONVIF client
        /// </summary>
        public void ApplyAuthentication<TClient, TContract>(TClient client, OnvifCredentials credentials) 
            where TClient : ClientBase<TContract> 
            where TContract : class
        {
            // Apply a custom endpoint behavior that will add WSSE headers
            client.Endpoint.EndpointBehaviors.Add(new PhpCompatibleEndpointBehavior(credentials, _logger));
        }

        /// <summary>
        /// Generates a WSSE security header XML string
        /// </summary>
        public string GenerateWsseSecurityHeader(OnvifCredentials credentials)
        {
            // Get the current UTC time in ISO 8601 format exactly as PHP does: gmdate('Y-m-d\TH:i:s.000\Z', time())
            string created = DateTime.UtcNow.ToString("yyyy-MM-dd\\THH:mm:ss.000\\Z", CultureInfo.InvariantCulture);

            // Generate a random value for the nonce
            int randomValue = RandomNumberGenerator.GetInt32(int.MaxValue);
            
            // Convert the random value to a byte array and Base64 encode it // EXACTLY as PHP does for nonce

            byte[] nonceBytes = HexStringToByteArray(randomValue.ToString("X8"));
            // Example: the random value 305419896 formats as "12345678", giving nonce bytes 12 34
            // 56 78, sent as Base64 "EjRWeA==". The value is below 2^31, so X8 always yields eight
            // digits and the nonce is always four bytes. Created has a fixed ".000" fraction and
            // is always 24 ASCII bytes.
            byte[] createdBytes = Encoding.UTF8.GetBytes(created);
            // A null Password makes GetBytes throw before any header is built.
            byte[] passwordBytes = Encoding.UTF8.GetBytes(credentials.Password);

            // Combine the components in the EXACT order as PHP

            byte[] digestInput = new byte[nonceBytes.Length + createdBytes.Length + passwordBytes.Length];
            // The device recomputes Base64(SHA1(nonce + created + password)) from the nonce and
            // Created it receives. Changing this order, or sending a Created string different from
            // the hashed one, breaks the match. Input length is 4 + 24 + password bytes.
            Array.Copy(nonceBytes, 0, digestInput, 0, nonceBytes.Length);


            Array.Copy(createdBytes, 0, digestInput, nonceBytes.Length, createdBytes.Length);		
            Array.Copy(passwordBytes, 0, digestInput, nonceBytes.Length + createdBytes.Length, passwordBytes.Length);

            // Hash the combined data using SHA1 // EXACTLY as PHP does: base64_encode(sha1(...))
            byte[] hashedBytes;
            using (SHA1 sha1 = SHA1.Create())
            {
                hashedBytes = sha1.ComputeHash(digestInput);
            }

            // SHA-1 yields 20 bytes, so the digest is always 28 Base64 characters.
            string passwordDigest = Convert.ToBase64String(hashedBytes);
            // The sent nonce must be the Base64 of exactly the bytes that were hashed.
            string nonce = Convert.ToBase64String(nonceBytes);

            // Create the WSSE XML EXACTLY as PHP does - notice the specific XML namespaces used
            string wsseHeader = $@"
<wsse:Security xmlns:soap=""http://www.w3.org/2003/05/soap-envelope"" soap:mustUnderstand=""1"" 
    xmlns:wsse=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd"" 
    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
  <wsse:UsernameToken>
    <wsse:Username>{SecurityElement.Escape(credentials.Username)}</wsse:Username>
    <wsse:Password Type=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest"">{passwordDigest}</wsse:Password>
    <wsse:Nonce EncodingType=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary"">{nonce}</wsse:Nonce>
    <wsu:Created>{created}</wsu:Created>
  </wsse:UsernameToken>
</wsse:Security>";

            // The namespace and mustUnderstand are always the SOAP 1.2 envelope ones, whatever
            // credentials.SoapVersion says. Only the username needs escaping; digest, nonce and
            // time contain no XML-special characters.
            return wsseHeader;
        }

        /// <summary>
        /// Converts a hex string to a byte array
        /// </summary>
        private static byte[] HexStringToByteArray(string hex)
        {
            // Expects an even number of hex digits: an odd length throws in Substring, and a
            // non-hex pair throws FormatException. It is only called with eight-digit X8 output,
            // giving four bytes.
            int length = hex.Length;
            byte[] bytes = new byte[length / 2];
            for (int i = 0; i < length; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }
            return bytes;
        }

        /// <summary>
        /// Applies WSSE authentication to a SOAP request
        /// </summary>
        /// <param name="soapRequest">The SOAP request document</param>
        /// <param name="credentials">The ONVIF credentials</param>
        public void ApplyAuthentication(XmlDocument soapRequest, OnvifCredentials credentials)
        {
            try
            {
                // Create namespace manager for XML manipulation
                var nsManager = new XmlNamespaceManager(soapRequest.NameTable);
                // The header is looked up and created only in the SOAP 1.2 envelope namespace.
                // "//s:Header" searches the whole document, not just the envelope's children.
                nsManager.AddNamespace("s", "http://www.w3.org/2003/05/soap-envelope");
                nsManager.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
                nsManager.AddNamespace("wsu", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
                
                // Get the current UTC time in ISO 8601 format exactly as PHP does: gmdate('Y-m-d\TH:i:s.000\Z', time())
                string created = DateTime.UtcNow.ToString("yyyy-MM-dd\\THH:mm:ss.000\\Z", CultureInfo.InvariantCulture);

                // Generate a random value for the nonce
                int randomValue = RandomNumberGenerator.GetInt32(int.MaxValue);
                
                // Convert the random value to a byte array and Base64 encode it
                // EXACTLY as PHP does for nonce
                byte[] nonceBytes = HexStringToByteArray(randomValue.ToString("X8"));
                // Same nonce and Created scheme as GenerateWsseSecurityHeader; the two must stay
                // in step so both paths produce digests the device accepts.
                byte[] createdBytes = Encoding.UTF8.GetBytes(created);
                byte[] passwordBytes = Encoding.UTF8.GetBytes(credentials.Password);

                // Combine the components in the EXACT order as PHP
                byte[] digestInput = new byte[nonceBytes.Length + createdBytes.Length + passwordBytes.Length];
                Array.Copy(nonceBytes, 0, digestInput, 0, nonceBytes.Length);
                Array.Copy(createdBytes, 0, digestInput, nonceBytes.Length, createdBytes.Length);
                Array.Copy(passwordBytes, 0, digestInput, nonceBytes.Length + createdBytes.Length, passwordBytes.Length);

                // Hash the combined data using SHA1 
                // EXACTLY as PHP does: base64_encode(sha1(...))
                byte[] hashedBytes;
                using (SHA1 sha1 = SHA1.Create())
                {
                    hashedBytes = sha1.ComputeHash(digestInput);
                }

                string passwordDigest = Convert.ToBase64String(hashedBytes);
                string nonceBase64 = Convert.ToBase64String(nonceBytes);

                // Find or create the SOAP header
                var headerNode = soapRequest.DocumentElement?.SelectSingleNode("//s:Header", nsManager) as XmlElement;
                // A missing header is prepended so that it comes before Body.
                if (headerNode == null)
                {
                    headerNode = soapRequest.CreateElement("s", "Header", "http://www.w3.org/2003/05/soap-envelope");
                    soapRequest.DocumentElement?.PrependChild(headerNode);
                }
                
                // Create the wsse:Security element EXACTLY as PHP does
                var securityNode = soapRequest.CreateElement("wsse", "Security", 
                    "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
                // mustUnderstand is placed in the SOAP 1.2 envelope namespace, so the receiver
                // must process Security or reject the message.
                securityNode.SetAttribute("mustUnderstand", "http://www.w3.org/2003/05/soap-envelope", "1");
                // A new Security element is appended on every call, so applying this twice to one
                // document yields two.
                headerNode.AppendChild(securityNode);
                
                // Create UsernameToken element
                var usernameTokenNode = soapRequest.CreateElement("wsse", "UsernameToken", 
                    "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
                securityNode.AppendChild(usernameTokenNode);
                
                // Username
                var usernameNode = soapRequest.CreateElement("wsse", "Username", 
                    "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
                // InnerText escapes XML-special characters in the username.
                usernameNode.InnerText = credentials.Username;
                usernameTokenNode.AppendChild(usernameNode);
                
                // Password with PasswordDigest type (note value)
                var passwordNode = soapRequest.CreateElement("wsse", "Password", 
                    "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
                passwordNode.SetAttribute("Type", 
                    "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest");
                passwordNode.InnerText = passwordDigest;
                // Children are added as Username, Password, Nonce, Created, the same order as the
                // string-built header.
                usernameTokenNode.AppendChild(passwordNode);
                
                // Nonce
                var nonceNode = soapRequest.CreateElement("wsse", "Nonce", 
                    "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
                nonceNode.SetAttribute("EncodingType", 
                    "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary");
                nonceNode.InnerText = nonceBase64;
                usernameTokenNode.AppendChild(nonceNode);
                
                // Created
                var createdNode = soapRequest.CreateElement("wsu", "Created", 
                    "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
                createdNode.InnerText = created;
                usernameTokenNode.AppendChild(createdNode);
                
                // The username is written to the debug log.
                _logger.LogDebug("Applied PHP-compatible WSSE authentication for user " + credentials.Username);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error applying PHP-compatible WSSE authentication");
                // The bare throw keeps the original stack trace; the authentication chain catches
                // it and moves on.
                throw;
            }
        }
    }

    /// <summary>
    /// Endpoint behavior for adding PHP-compatible WSSE security to ONVIF requests
    /// </summary>
    internal class PhpCompatibleEndpointBehavior : IEndpointBehavior
    {
        private readonly OnvifCredentials _credentials;
        private readonly ILogger _logger;

        /// <summary>
        /// One instance is created per ApplyAuthentication call. Each call adds another behavior,
        /// so applying twice to one client sends the header twice. Behaviors only take effect if
        /// added before the client opens.
        /// </summary>
        public PhpCompatibleEndpointBehavior(OnvifCredentials credentials, ILogger logger)
        {
            _credentials = credentials;
            _logger = logger;
        }

        /// <summary>
        /// Only the client-side hook is used; the other members are no-ops.
        /// </summary>
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }

        /// <summary>
        /// Runs when the client runtime is built, attaching one inspector for all messages on that
        /// client.
        /// </summary>
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            // Add a message inspector that will inject WSSE headers
            clientRuntime.ClientMessageInspectors.Add(new PhpCompatibleMessageInspector(_credentials, _logger));
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) { }

        public void Validate(ServiceEndpoint endpoint) { }
    }

    /// <summary>
    /// Message inspector that adds PHP-compatible WSSE headers to outgoing SOAP messages
    /// </summary>
    internal class PhpCompatibleMessageInspector : IClientMessageInspector
    {
        private readonly OnvifCredentials _credentials;
        private readonly PhpCompatibleAuthenticator _authenticator;
        private readonly ILogger _logger;

        public PhpCompatibleMessageInspector(OnvifCredentials credentials, ILogger logger)
        {
            _credentials = credentials;
            _logger = logger;
            // The logger keeps its type only when it is an ILogger<PhpCompatibleAuthenticator>, as
            // the one passed from the behavior is; otherwise the inner authenticator logs to
            // NullLogger.
            var phpLogger = logger as ILogger<PhpCompatibleAuthenticator> ?? 
                Microsoft.Extensions.Logging.Abstractions.NullLogger<PhpCompatibleAuthenticator>.Instance;
            _authenticator = new PhpCompatibleAuthenticator(phpLogger);
        }

        /// <summary>
        /// Replies are left untouched.
        /// </summary>
        public void AfterReceiveReply(ref Message reply, object correlationState) { }

        /// <summary>
        /// Called for every outgoing message, so each request gets a fresh nonce and Created time.
        /// </summary>
        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            try
            {
                // Generate the WSSE security header using PHP-compatible approach
                string wsseHeaderXml = _authenticator.GenerateWsseSecurityHeader(_credentials);
                
                // Parse the header and add it to the SOAP message
                var doc = new XmlDocument();
                // LoadXml drops whitespace-only nodes by default, so the root's only child is
                // UsernameToken.
                doc.LoadXml(wsseHeaderXml);
                
                // CreateHeader wraps the children in its own Security element. The parsed outer
                // element and its attributes are discarded, and mustUnderstand=true is written for
                // the message's envelope version.
                var header = MessageHeader.CreateHeader(
                    "Security", 
                    "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd", 
                    doc.DocumentElement!.ChildNodes.Cast<XmlNode>().ToArray(),
                    true);
                
                request.Headers.Add(header);
                
                _logger.LogDebug("Added PHP-compatible WSSE security header to SOAP request");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error adding PHP-compatible WSSE security header to SOAP request");
                throw;
            }
            
            // No correlation state is needed, since AfterReceiveReply does nothing.
            return null;
        }
    }
}
