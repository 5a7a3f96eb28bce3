/*
 * Talks to an ONVIF replay service using SOAP 1.2 messages sent by HTTP POST to one fixed
 * endpoint. Each public operation builds an envelope with BuildSoapRequest, posts it through
 * SendRequestAsync, and maps the XML reply into a model with the matching Parse method.
 * Authentication can happen in two places: a WS-Security header is placed inside the envelope when
 * the authenticator implements IWsseAuthenticator, and any HTTP Authorization header the
 * authenticator returns is added to the request. Errors are logged and rethrown both in
 * SendRequestAsync and in the public method, so one failure can be logged twice.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using SyraTra.Core.Authentication;
using SyraTra.Core.Models.Authentication;
using SyraTra.Core.Models.Recording;
using Microsoft.Extensions.Logging.Abstractions;

namespace SyraTra.Core.Recording
{
    /// <summary>
    /// Every field is set once in the constructor and only read afterwards, so the service keeps no
    /// per-call state.
    /// </summary>
    public class OnvifReplayService : IReplayService
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger<OnvifReplayService> _logger;
        private readonly OnvifCredentials _credentials;
        private readonly string _replayEndpoint;
        private readonly IAuthenticator _authenticator;
        
        /// <summary>
        /// The SOAP 1.2 envelope namespace, which matches the application/soap+xml content type
        /// used when posting.
        /// </summary>
        private static readonly XNamespace soap = "http://www.w3.org/2003/05/soap-envelope";
        /// <summary>
        /// Operation elements and their direct children use the trp prefix, and nested values use
        /// tt.
        /// </summary>
        private static readonly XNamespace trp = "http://www.onvif.org/ver10/replay/wsdl";
        private static readonly XNamespace tt = "http://www.onvif.org/ver10/schema";

        public OnvifReplayService(
            HttpClient httpClient,
            OnvifCredentials credentials,
            string replayEndpoint,
            ILogger<OnvifReplayService>? logger = null,
            IAuthenticator? authenticator = null)
        {
            _httpClient = httpClient;
            _credentials = credentials;
            _replayEndpoint = replayEndpoint;
            // The logger may stay null, and every log call uses ?. so that a missing logger simply
            // turns logging off.
            _logger = logger;
            _authenticator = authenticator ?? new WsseAuthenticator();
        }

        public async Task<ReplayCapabilities> GetServiceCapabilitiesAsync()
        {
            try
            {
                // No body is passed, so BuildSoapRequest fills the SOAP body with an empty
                // trp:GetServiceCapabilities element.
                var requestXml = BuildSoapRequest("GetServiceCapabilities");
                var response = await SendRequestAsync(requestXml);
                return ParseReplayCapabilities(response);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error getting replay service capabilities");
                throw;
            }
        }

        public async Task<ReplayUri> GetReplayUriAsync(string recordingToken, StreamSetup streamSetup)
        {
            try
            {
                // RecordingToken comes before StreamSetup, in that order, inside the GetReplayUri
                // element.
                var body = new XElement(trp + "GetReplayUri",
                    new XElement(trp + "RecordingToken", recordingToken),
                    SerializeStreamSetup(streamSetup));

                var requestXml = BuildSoapRequest("GetReplayUri", body);
                var response = await SendRequestAsync(requestXml);
                return ParseReplayUri(response);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error getting replay URI for recording {Token}", recordingToken);
                throw;
            }
        }

        public async Task<ReplayConfiguration> GetReplayConfigurationAsync()
        {
            try
            {
                var requestXml = BuildSoapRequest("GetReplayConfiguration");
                var response = await SendRequestAsync(requestXml);
                return ParseReplayConfiguration(response);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error getting replay configuration");
                throw;
            }
        }

        public async Task SetReplayConfigurationAsync(ReplayConfiguration configuration)
        {
            try
            {
                var body = new XElement(trp + "SetReplayConfiguration",
                    SerializeReplayConfiguration(configuration));

                var requestXml = BuildSoapRequest("SetReplayConfiguration", body);
                // The parsed reply is discarded, so this call fails only when sending fails, the
                // HTTP status is not a success, or the reply is not valid XML.
                await SendRequestAsync(requestXml);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error setting replay configuration");
                throw;
            }
        }

        private string BuildSoapRequest(string action, XElement? body = null)
        {
            var envelope = new XElement(soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", soap),
                new XAttribute(XNamespace.Xmlns + "trp", trp),
                new XAttribute(XNamespace.Xmlns + "tt", tt));

            // Only an authenticator of this type adds security data inside the envelope, and any
            // other type leaves it empty.
            if (_authenticator is IWsseAuthenticator wsseAuth)
            {
                var wsseHeader = wsseAuth.GenerateWsseSecurityHeader(_credentials);
                // The returned header text is parsed inside a soap:Header wrapper that declares
                // the soap prefix. Any other prefix it uses must be declared within the text
                // itself, or XElement.Parse throws.
                var header = XElement.Parse($"<soap:Header xmlns:soap='{soap.NamespaceName}'>{wsseHeader}</soap:Header>");
                envelope.Add(header);
            }
            else
            {
                // An empty Header is still added, so the envelope has Header followed by Body
                // either way.
                envelope.Add(new XElement(soap + "Header"));
            }

            var soapBody = new XElement(soap + "Body");
            if (body != null)
            {
                soapBody.Add(body);
            }
            else
            {
                // The action name is only used when no body is given. When a body is passed, the
                // action argument is ignored.
                soapBody.Add(new XElement(trp + action));
            }

            envelope.Add(soapBody);
            // XElement.ToString yields formatted XML with no XML declaration.
            return envelope.ToString();
        }

        private async Task<XDocument> SendRequestAsync(string requestXml)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, _replayEndpoint)
                {
                    Content = new StringContent(requestXml, Encoding.UTF8, "application/soap+xml")
                };

                // A null result means no Authorization header is sent, and the request relies only
                // on whatever is inside the envelope.
                var authHeader = await _authenticator.GetAuthHeaderAsync(request, _credentials);
                if (authHeader != null)
                {
                    request.Headers.Authorization = authHeader;
                }

                var response = await _httpClient.SendAsync(request);
                // The content is read before the status check, so the body of a failed reply can
                // be logged.
                var responseContent = await response.Content.ReadAsStringAsync();

                _logger?.LogDebug("Replay service response: {Response}", responseContent);

                if (!response.IsSuccessStatusCode)
                {
                    _logger?.LogError("Replay service request failed: {StatusCode} - {Response}", 
                        response.StatusCode, responseContent);
                    // Only the status code goes into the message, and the reply body appears only
                    // in the log.
                    throw new Exception($"Replay service request failed: {response.StatusCode}");
                }

                // A reply that is not well-formed XML makes XDocument.Parse throw, and that
                // exception is logged and rethrown like the others.
                return XDocument.Parse(responseContent);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error sending replay service request");
                throw;
            }
        }

        private XElement SerializeStreamSetup(StreamSetup streamSetup)
        {
            // Each value is written as whatever its ToString returns.
            var setup = new XElement(trp + "StreamSetup",
                new XElement(tt + "Stream", streamSetup.Stream.ToString()));
            
            var transport = new XElement(tt + "Transport",
                new XElement(tt + "Protocol", streamSetup.Transport.Protocol.ToString()));
            setup.Add(transport);

            return setup;
        }

        private XElement SerializeReplayConfiguration(ReplayConfiguration configuration)
        {
            return new XElement(trp + "Configuration",
                new XElement(tt + "SessionTimeout", System.Xml.XmlConvert.ToString(configuration.SessionTimeout))
            );
        }

        private ReplayCapabilities ParseReplayCapabilities(XDocument response)
        {
            // Descendants searches the whole reply, so the first Capabilities element is used
            // wherever it sits. If none is found, a default object is returned.
            var capsElement = response.Descendants(trp + "Capabilities").FirstOrDefault();
            if (capsElement == null)
                return new ReplayCapabilities();

            // Range attributes are split on spaces and only the last number is kept, so "0 3600"
            // gives 3600 and a missing attribute gives 0. An attribute that is empty or only
            // spaces leaves no tokens, and the [^1] index throws. bool.Parse accepts "true" or
            // "false" in any case but throws on "1" or "0".
            return new ReplayCapabilities
            {
                ReversePlayback = bool.Parse(capsElement.Attribute("ReversePlayback")?.Value ?? "false"),
                SessionTimeoutRange = float.Parse((capsElement.Attribute("SessionTimeoutRange")?.Value ?? "0").Split(' ', StringSplitOptions.RemoveEmptyEntries)[^1], CultureInfo.InvariantCulture),
                RTP_RTSP_TCP = bool.Parse(capsElement.Attribute("RTP_RTSP_TCP")?.Value ?? "false"),
                RTSPTimeoutRange = float.Parse((capsElement.Attribute("RTSPTimeoutRange")?.Value ?? "0").Split(' ', StringSplitOptions.RemoveEmptyEntries)[^1], CultureInfo.InvariantCulture)
            };
        }

        private ReplayUri ParseReplayUri(XDocument response)
        {
            // The element text becomes Uri, and its attributes fill the flags.
            var uriElement = response.Descendants(trp + "Uri").FirstOrDefault();
            if (uriElement == null)
                return new ReplayUri();

            // Timeout is kept as the raw duration string, defaulting to "PT60S" when the attribute
            // is absent. It is not parsed here.
            return new ReplayUri
            {
                Uri = uriElement.Value,
                InvalidAfterConnect = bool.Parse(uriElement.Attribute("InvalidAfterConnect")?.Value ?? "false"),
                InvalidAfterReboot = bool.Parse(uriElement.Attribute("InvalidAfterReboot")?.Value ?? "false"),
                Timeout = uriElement.Attribute("Timeout")?.Value ?? "PT60S"
            };
        }

        private ReplayConfiguration ParseReplayConfiguration(XDocument response)
        {
            var configElement = response.Descendants(trp + "Configuration").FirstOrDefault();
            if (configElement == null)
                return new ReplayConfiguration();

            // A missing or empty SessionTimeout yields a default configuration. A malformed value
            // makes ToTimeSpan throw a FormatException, which GetReplayConfigurationAsync logs and
            // rethrows.
            var sessionTimeout = configElement.Element(tt + "SessionTimeout")?.Value;
            return !string.IsNullOrEmpty(sessionTimeout) 
                ? new ReplayConfiguration { SessionTimeout = System.Xml.XmlConvert.ToTimeSpan(sessionTimeout) }
                : new ReplayConfiguration();
        }
    }
}
