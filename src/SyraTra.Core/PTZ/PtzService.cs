/*
 * Sends ONVIF PTZ commands to a single camera endpoint as SOAP 1.2 messages over HTTP, and turns
 * the XML replies into preset, position and status objects. The command methods build a fresh
 * envelope with an empty Header and pass it to SendRequestAsync. Each wraps that call in a catch
 * that logs and rethrows. SendRequestAsync is the shared network path. It attaches credentials
 * either inside the SOAP Header or as an HTTP Authorization header, depending on the
 * authenticator's type. It then posts the envelope, converts socket, cancellation and non-success
 * failures into HttpRequestException, and returns the parsed reply root. The private Parse helpers
 * read reply values with invariant-culture rules and fall back to defaults instead of throwing.
 */
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using SyraTra.Core.Models.PTZ;
using SyraTra.Core.Models.Authentication;
using SyraTra.Core.Authentication;

namespace SyraTra.Core.PTZ;

/// <summary>
/// Implementation of ONVIF PTZ service for controlling camera PTZ functionality
/// </summary>
public class PtzService : IPtzService
{
    private readonly HttpClient _httpClient;
    private readonly OnvifCredentials _credentials;
    private readonly string _endpoint;
    private readonly ILogger<PtzService> _logger;
    private readonly IAuthenticator _authenticator;
    /// <summary>
    /// SOAP 1.2 envelope namespace, matching the application/soap+xml content type set in
    /// SendRequestAsync; a WSSE block, when used, is appended to its Header element.
    /// </summary>
    private readonly XNamespace _soapNs = "http://www.w3.org/2003/05/soap-envelope";
    /// <summary>
    /// ONVIF PTZ service namespace, used for request operation elements and for the PresetToken and
    /// PTZStatus elements looked up in replies.
    /// </summary>
    private readonly XNamespace _ptzNs = "http://www.onvif.org/ver20/ptz/wsdl";
    /// <summary>
    /// ONVIF common schema namespace, used for PanTilt, Zoom, Name, Position, MoveStatus and
    /// UtcTime elements in both requests and replies.
    /// </summary>
    private readonly XNamespace _tt = "http://www.onvif.org/ver10/schema";

    public PtzService(HttpClient httpClient, OnvifCredentials credentials, string endpoint, ILogger<PtzService> logger, IAuthenticator? authenticator = null)
    {
        _httpClient = httpClient;
        _credentials = credentials;
        _endpoint = endpoint;
        _logger = logger;
        // When no authenticator is supplied a WsseAuthenticator is created; SendRequestAsync later
        // picks header-in-envelope or HTTP-header authentication by testing whether this object
        // implements IWsseAuthenticator.
        _authenticator = authenticator ?? new WsseAuthenticator();
    }

    public async Task<List<PtzPreset>> GetPresetsAsync(string profileToken)
    {
        _logger.LogDebug("Getting PTZ presets for profile {ProfileToken}", profileToken);
        
        var soapRequest = new XElement(_soapNs + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", _soapNs),
            new XAttribute(XNamespace.Xmlns + "ptz", _ptzNs),
            new XElement(_soapNs + "Header"),
            new XElement(_soapNs + "Body",
                new XElement(_ptzNs + "GetPresets",
                    new XElement(_ptzNs + "ProfileToken", profileToken))));

        try
        {
            var response = await SendRequestAsync(soapRequest);
            // Descendants finds Preset elements at any depth of the reply, so the Envelope and
            // Body wrappers need no explicit navigation; an empty reply body yields an empty list
            // rather than an error.
            var presets = response.Descendants(_ptzNs + "Preset")
                .Select(element => new PtzPreset
                {
                    Token = element.Attribute("token")?.Value ?? string.Empty,
                    Name = element.Element(_tt + "Name")?.Value ?? string.Empty,
                    Position = ParsePosition(element.Element(_tt + "PTZPosition"))
                })
                .ToList();
            
            _logger.LogDebug("Retrieved {Count} PTZ presets", presets.Count);
            return presets;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting PTZ presets: {Message}", ex.Message);
            throw;
        }
    }

    public async Task GotoPresetAsync(string profileToken, string presetToken)
    {
        _logger.LogDebug("Moving to PTZ preset {PresetToken} for profile {ProfileToken}", presetToken, profileToken);
        
        var soapRequest = new XElement(_soapNs + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", _soapNs),
            new XAttribute(XNamespace.Xmlns + "ptz", _ptzNs),
            new XElement(_soapNs + "Header"),
            new XElement(_soapNs + "Body",
                new XElement(_ptzNs + "GotoPreset",
                    new XElement(_ptzNs + "ProfileToken", profileToken),
                    new XElement(_ptzNs + "PresetToken", presetToken))));

        try
        {
            await SendRequestAsync(soapRequest);
            _logger.LogDebug("Successfully sent GotoPreset command");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error moving to PTZ preset: {Message}", ex.Message);
            throw;
        }
    }

    public async Task<string> CreatePresetAsync(string profileToken, string presetName, string? presetToken = null)
    {
        _logger.LogDebug("Creating PTZ preset with name {PresetName} for profile {ProfileToken}", presetName, profileToken);
        
        var soapRequest = new XElement(_soapNs + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", _soapNs),
            new XAttribute(XNamespace.Xmlns + "ptz", _ptzNs),
            new XElement(_soapNs + "Header"),
            new XElement(_soapNs + "Body",
                new XElement(_ptzNs + "SetPreset",
                    new XElement(_ptzNs + "ProfileToken", profileToken),
                    new XElement(_ptzNs + "PresetName", presetName),
                    presetToken != null ? new XElement(_ptzNs + "PresetToken", presetToken) : null)));

        try
        {
            var response = await SendRequestAsync(soapRequest);
            // The token is read from the first PresetToken element anywhere in the reply, in the
            // PTZ namespace.
            var token = response.Descendants(_ptzNs + "PresetToken").FirstOrDefault()?.Value;
            
            // A missing or empty token is treated as failure; the InvalidOperationException is
            // caught by the block below, logged and rethrown unchanged.
            if (string.IsNullOrEmpty(token))
            {
                throw new InvalidOperationException("Failed to get preset token from response");
            }
            
            _logger.LogDebug("Successfully created preset with token {PresetToken}", token);
            return token;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating PTZ preset: {Message}", ex.Message);
            throw;
        }
    }

    public async Task RemovePresetAsync(string profileToken, string presetToken)
    {
        _logger.LogDebug("Removing PTZ preset {PresetToken} for profile {ProfileToken}", presetToken, profileToken);
        
        var soapRequest = new XElement(_soapNs + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", _soapNs),
            new XAttribute(XNamespace.Xmlns + "ptz", _ptzNs),
            new XElement(_soapNs + "Header"),
            new XElement(_soapNs + "Body",
                new XElement(_ptzNs + "RemovePreset",
                    new XElement(_ptzNs + "ProfileToken", profileToken),
                    new XElement(_ptzNs + "PresetToken", presetToken))));

        try
        {
            await SendRequestAsync(soapRequest);
            _logger.LogDebug("Successfully removed preset");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing PTZ preset: {Message}", ex.Message);
            throw;
        }
    }

    public async Task AbsoluteMoveAsync(string profileToken, PtzVector position)
    {
        _logger.LogDebug("Moving to absolute position ({X}, {Y}, {Z}) for profile {ProfileToken}", 
            position.X, position.Y, position.Z, profileToken);
        
        // The tt prefix is declared on the envelope so PanTilt and Zoom serialize as tt-prefixed
        // elements. Float attribute values are written with XmlConvert, so X = 0.5 becomes x="0.5"
        // whatever the current culture.
        var soapRequest = new XElement(_soapNs + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", _soapNs),
            new XAttribute(XNamespace.Xmlns + "ptz", _ptzNs),
            new XAttribute(XNamespace.Xmlns + "tt", _tt),
            new XElement(_soapNs + "Header"),
            new XElement(_soapNs + "Body",
                new XElement(_ptzNs + "AbsoluteMove",
                    new XElement(_ptzNs + "ProfileToken", profileToken),
                    new XElement(_ptzNs + "Position",
                        new XElement(_tt + "PanTilt",
                            new XAttribute("x", position.X),
                            new XAttribute("y", position.Y)),
                        new XElement(_tt + "Zoom",
                            new XAttribute("x", position.Z))))));

        try
        {
            await SendRequestAsync(soapRequest);
            _logger.LogDebug("Successfully sent AbsoluteMove command");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error performing absolute move: {Message}", ex.Message);
            throw;
        }
    }

    public async Task RelativeMoveAsync(string profileToken, PtzVector translation)
    {
        _logger.LogDebug("Moving relatively by ({X}, {Y}, {Z}) for profile {ProfileToken}", 
            translation.X, translation.Y, translation.Z, profileToken);
        
        var soapRequest = new XElement(_soapNs + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", _soapNs),
            new XAttribute(XNamespace.Xmlns + "ptz", _ptzNs),
            new XAttribute(XNamespace.Xmlns + "tt", _tt),
            new XElement(_soapNs + "Header"),
            new XElement(_soapNs + "Body",
                new XElement(_ptzNs + "RelativeMove",
                    new XElement(_ptzNs + "ProfileToken", profileToken),
                    new XElement(_ptzNs + "Translation",
                        new XElement(_tt + "PanTilt",
                            new XAttribute("x", translation.X),
                            new XAttribute("y", translation.Y)),
                        new XElement(_tt + "Zoom",
                            new XAttribute("x", translation.Z))))));

        try
        {
            await SendRequestAsync(soapRequest);
            _logger.LogDebug("Successfully sent RelativeMove command");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error performing relative move: {Message}", ex.Message);
            throw;
        }
    }

    public async Task ContinuousMoveAsync(string profileToken, PtzVector velocity, TimeSpan? timeout)
    {
        _logger.LogDebug("Starting continuous move with velocity ({X}, {Y}, {Z}) for profile {ProfileToken}", 
            velocity.X, velocity.Y, velocity.Z, profileToken);
        
        var soapRequest = new XElement(_soapNs + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", _soapNs),
            new XAttribute(XNamespace.Xmlns + "ptz", _ptzNs),
            new XAttribute(XNamespace.Xmlns + "tt", _tt),
            new XElement(_soapNs + "Header"),
            new XElement(_soapNs + "Body",
                new XElement(_ptzNs + "ContinuousMove",
                    new XElement(_ptzNs + "ProfileToken", profileToken),
                    new XElement(_ptzNs + "Velocity",
                        new XElement(_tt + "PanTilt",
                            new XAttribute("x", velocity.X),
                            new XAttribute("y", velocity.Y)),
                        new XElement(_tt + "Zoom",
                            new XAttribute("x", velocity.Z))),
                    timeout.HasValue ? new XElement(_ptzNs + "Timeout", System.Xml.XmlConvert.ToString(timeout.Value)) : null)));

        try
        {
            await SendRequestAsync(soapRequest);
            _logger.LogDebug("Successfully sent ContinuousMove command");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error performing continuous move: {Message}", ex.Message);
            throw;
        }
    }

    public async Task StopAsync(string profileToken)
    {
        _logger.LogDebug("Stopping PTZ movement for profile {ProfileToken}", profileToken);
        
        var soapRequest = new XElement(_soapNs + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", _soapNs),
            new XAttribute(XNamespace.Xmlns + "ptz", _ptzNs),
            new XElement(_soapNs + "Header"),
            new XElement(_soapNs + "Body",
                new XElement(_ptzNs + "Stop",
                    new XElement(_ptzNs + "ProfileToken", profileToken),
                    new XElement(_ptzNs + "PanTilt", true),
                    new XElement(_ptzNs + "Zoom", true))));

        try
        {
            await SendRequestAsync(soapRequest);
            _logger.LogDebug("Successfully sent Stop command");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error stopping PTZ movement: {Message}", ex.Message);
            throw;
        }
    }

    public async Task<PtzStatus> GetStatusAsync(string profileToken)
    {
        _logger.LogDebug("Getting PTZ status for profile {ProfileToken}", profileToken);
        
        var soapRequest = new XElement(_soapNs + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", _soapNs),
            new XAttribute(XNamespace.Xmlns + "ptz", _ptzNs),
            new XElement(_soapNs + "Header"),
            new XElement(_soapNs + "Body",
                new XElement(_ptzNs + "GetStatus",
                    new XElement(_ptzNs + "ProfileToken", profileToken))));

        try
        {
            var response = await SendRequestAsync(soapRequest);
            
            // PTZStatus is looked up anywhere in the reply; if it is absent, the exception is
            // logged and rethrown by the catch below.
            var statusElement = response.Descendants(_ptzNs + "PTZStatus").FirstOrDefault();
            if (statusElement == null)
            {
                throw new InvalidOperationException("Failed to get PTZ status from response");
            }
            
            var status = new PtzStatus
            {
                Position = ParsePosition(statusElement.Element(_tt + "Position")),
                IsMoving = ParseMoveStatus(statusElement),
                UtcTime = ParseUtcTime(statusElement)
            };
            
            _logger.LogDebug("Successfully retrieved PTZ status");
            return status;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting PTZ status: {Message}", ex.Message);
            throw;
        }
    }
    
    /// <summary>
    /// Returns null when the element or either its PanTilt or Zoom child is absent, so callers see
    /// "no position" rather than a zero position in that case.
    /// </summary>
    private PtzPosition? ParsePosition(XElement? positionElement)
    {
        if (positionElement == null) return null;
        
        var panTiltElement = positionElement.Element(_tt + "PanTilt");
        var zoomElement = positionElement.Element(_tt + "Zoom");
        
        if (panTiltElement == null || zoomElement == null) return null;
        
        return new PtzPosition
        {
            Pan = float.TryParse(panTiltElement.Attribute("x")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var pan) ? pan : 0,
            Tilt = float.TryParse(panTiltElement.Attribute("y")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var tilt) ? tilt : 0,
            Zoom = float.TryParse(zoomElement.Attribute("x")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var zoom) ? zoom : 0
        };
    }
    
    /// <summary>
    /// Reports movement as true when either the PanTilt or the Zoom state reads MOVING; a missing
    /// MoveStatus element or any other value counts as not moving.
    /// </summary>
    private bool ParseMoveStatus(XElement statusElement)
    {
        var moveStatusElement = statusElement.Element(_tt + "MoveStatus");
        if (moveStatusElement == null) return false;
        
        var panTiltStatus = moveStatusElement.Element(_tt + "PanTilt");
        var zoomStatus = moveStatusElement.Element(_tt + "Zoom");
        
        // The comparison is exact and case-sensitive, so only the uppercase text MOVING matches.
        var isPanTiltMoving = panTiltStatus?.Value == "MOVING";
        var isZoomMoving = zoomStatus?.Value == "MOVING";
        
        return isPanTiltMoving || isZoomMoving;
    }
    
    /// <summary>
    /// Returns the device's reported time when it parses. Otherwise it returns the local clock's
    /// current UTC time, so the result is always a value.
    /// </summary>
    private DateTime ParseUtcTime(XElement statusElement)
    {
        var utcTimeElement = statusElement.Element(_tt + "UtcTime");
        if (utcTimeElement == null) return DateTime.UtcNow;
        
        // AssumeUniversal treats a value with no zone as UTC, and AdjustToUniversal converts any
        // offset to UTC. For example, a time marked +02:00 comes back two hours earlier, with Kind
        // set to Utc.
        if (DateTime.TryParse(utcTimeElement.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dateTime))
            return dateTime;
            
        return DateTime.UtcNow;
    }

    /// <summary>
    /// Sends one envelope and returns the root element of the reply. This method mutates the
    /// caller's envelope by adding the WSSE header, so each envelope must be sent only once, which
    /// the command methods above ensure by building a new envelope per call.
    /// </summary>
    private async Task<XElement> SendRequestAsync(XElement soapRequest)
    {
        _logger.LogDebug("PTZ Service using authenticator: {AuthType}", _authenticator?.GetType().Name ?? "None");

        // If using WsseAuthenticator, apply WSSE token
        if (_authenticator is IWsseAuthenticator wsseAuth)
        {
            // The security header is generated as a string from the stored credentials and parsed
            // into XML so it can be added to the envelope.
            var wsseHeaderString = wsseAuth.GenerateWsseSecurityHeader(_credentials);
            var wsseHeader = XElement.Parse(wsseHeaderString);

            var headerElement = soapRequest.Element(_soapNs + "Header");
            // The command methods always supply a Header, but the fallback inserts one as the
            // first child so the envelope remains Header-then-Body.
            if (headerElement == null)
            {
                headerElement = new XElement(_soapNs + "Header");
                soapRequest.AddFirst(headerElement);
            }
            headerElement.Add(wsseHeader);
            _logger.LogDebug("Added WSSE Security header to SOAP request");
        }

        // The log copy is a deep clone with every element named Security removed, in any
        // namespace, so the credentials block is not written to the debug log while the real
        // request keeps it.
        var loggedRequest = new XElement(soapRequest);
        loggedRequest.Descendants().Where(e => e.Name.LocalName == "Security").Remove();
        _logger.LogDebug("Sending PTZ SOAP request to {Endpoint}:\n{Request}",
            _endpoint,
            loggedRequest.ToString());

        // The envelope is sent as UTF-8 text with the SOAP 1.2 media type.
        var requestMessage = new HttpRequestMessage(HttpMethod.Post, _endpoint)
        {
            Content = new StringContent(soapRequest.ToString(), System.Text.Encoding.UTF8, "application/soap+xml")
        };

        // For HTTP-based authentication (Basic, Digest, etc.)
        if (_authenticator != null && _authenticator is not IWsseAuthenticator)
        {
            try
            {
                // Non-WSSE authenticators receive the built request message so they can compute an
                // Authorization value for it; a null result sends the request without the header.
                var authHeader = await _authenticator.GetAuthHeaderAsync(requestMessage, _credentials);
                if (authHeader != null)
                {
                    requestMessage.Headers.Authorization = authHeader;
                    _logger.LogDebug("Added HTTP Authorization header: {AuthType}", authHeader.Scheme);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error applying authentication: {Message}", ex.Message);
                throw;
            }
        }


        HttpResponseMessage response;
        try
        {
            // Transport failures are reported only as HttpRequestException below, so callers can
            // handle network, timeout and fault errors with one exception type.
            response = await _httpClient.SendAsync(requestMessage);
        }
        catch (HttpRequestException httpEx) when (httpEx.InnerException is System.Net.Sockets.SocketException socketEx)
        {
            // Only refused, unreachable and timed-out connections get specific messages; any other
            // socket error falls through to the generic message, which includes the socket's own
            // text.
            var errorMessage = socketEx.SocketErrorCode switch
            {
                System.Net.Sockets.SocketError.ConnectionRefused =>
                    $"Connection refused to PTZ service at {_endpoint}. PTZ service may be unavailable.",
                System.Net.Sockets.SocketError.HostUnreachable =>
                    $"PTZ service host unreachable at {_endpoint}.",
                System.Net.Sockets.SocketError.TimedOut =>
                    $"Timeout connecting to PTZ service at {_endpoint}.",
                _ => $"Network error connecting to PTZ service: {socketEx.Message}"
            };

            _logger.LogError(httpEx, "Socket error during PTZ request: {Error}", errorMessage);
            throw new HttpRequestException(errorMessage, httpEx);
        }
        catch (TaskCanceledException tcEx)
        {
            _logger.LogError(tcEx, "PTZ request timed out to {Endpoint}", _endpoint);
            throw new HttpRequestException($"PTZ request timed out to {_endpoint}", tcEx);
        }

        // The body is read before the status check so that a failing reply's content can be logged
        // and searched for a fault message.
        var responseContent = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError("PTZ SOAP request failed with status {StatusCode}. Response:\n{Response}",
                response.StatusCode,
                responseContent);

            // Try to parse the SOAP fault
            try
            {
                var faultXml = XElement.Parse(responseContent);
                // The fault message is taken from faultstring (SOAP 1.1 style) or from the first
                // Text element (SOAP 1.2 Reason text). For example, a 400 reply whose Text is
                // "Sender not authorized" produces an HttpRequestException with that message.
                var faultString = faultXml.Descendants()
                    .FirstOrDefault(e => e.Name.LocalName == "faultstring")?.Value;
                var faultText = faultXml.Descendants()
                    .FirstOrDefault(e => e.Name.LocalName == "Text")?.Value;

                // Because this throw is an HttpRequestException, the filter below lets it pass;
                // only parse errors such as malformed XML reach that handler, which then reports
                // the status and the raw body.
                throw new HttpRequestException(faultString ?? faultText ?? $"PTZ request failed: {response.StatusCode}");
            }
            catch (Exception ex) when (ex is not HttpRequestException)
            {
                // If we couldn't parse the fault, throw with the raw response
                throw new HttpRequestException($"PTZ request failed: {response.StatusCode}. Response: {responseContent}");
            }
        }

        _logger.LogDebug("PTZ response received successfully");

        try
        {
            // A successful status with a body that is not XML raises the parser's exception here
            // after it is logged.
            return XElement.Parse(responseContent);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to parse PTZ response XML: {Response}", responseContent);
            throw;
        }
    }

    /// <summary>
    /// When no name is given, one is generated as "Preset_" plus the local time formatted
    /// yyyyMMddHHmmss, so two calls within the same second produce the same name.
    /// </summary>
    public Task<string> SetPresetAsync(string profileToken, string? presetName = null, string? presetToken = null)
    {
        // Use existing CreatePresetAsync implementation
        presetName ??= $"Preset_{DateTime.Now:yyyyMMddHHmmss}";
        // The returned task is passed through directly, so the token, logging and exceptions all
        // come from CreatePresetAsync.
        return CreatePresetAsync(profileToken, presetName, presetToken);
    }

    public async Task<PtzPosition> GetPositionAsync(string profileToken)
    {
        // Get the status and extract position
        var status = await GetStatusAsync(profileToken);
        // This needs a full GetStatus round-trip; the position is the value ParsePosition produced
        // from the status reply.
        return status.Position;
    }

    public Task ContinuousMoveAsync(string profileToken, PtzVector velocity)
    {
        // Passing null for the timeout leaves out the Timeout element, so the move runs until the
        // device stops it or StopAsync is called.
        return ContinuousMoveAsync(profileToken, velocity, null);
    }

    public Task<List<PtzTour>> GetToursAsync(string profileToken)
    {
        throw new NotImplementedException("PTZ Tours are not implemented in this version");
    }

    public Task<PtzTour> GetTourAsync(string profileToken, string tourToken)
    {
        throw new NotImplementedException("PTZ Tours are not implemented in this version");
    }

    public Task<string> CreateTourAsync(string profileToken, PtzTour tour)
    {
        throw new NotImplementedException("PTZ Tours are not implemented in this version");
    }

    public Task UpdateTourAsync(string profileToken, PtzTour tour)
    {
        throw new NotImplementedException("PTZ Tours are not implemented in this version");
    }

    public Task DeleteTourAsync(string profileToken, string tourToken)
    {
        throw new NotImplementedException("PTZ Tours are not implemented in this version");
    }

    public Task StartTourAsync(string profileToken, string tourToken)
    {
        throw new NotImplementedException("PTZ Tours are not implemented in this version");
    }

    public Task StopTourAsync(string profileToken, string tourToken)
    {
        throw new NotImplementedException("PTZ Tours are not implemented in this version");
    }

    public Task PauseTourAsync(string profileToken, string tourToken)
    {
        throw new NotImplementedException("PTZ Tours are not implemented in this version");
    }

    public Task<TourOptions> GetTourOptionsAsync(string profileToken)
    {
        throw new NotImplementedException("PTZ Tours are not implemented in this version");
    }

    public Task<string> SendAuxiliaryCommandAsync(string profileToken, string auxiliaryCommand)
    {
        throw new NotImplementedException("Auxiliary commands are not implemented in this version");
    }

    public Task<List<string>> GetSupportedAuxiliaryCommandsAsync(string profileToken)
    {
        throw new NotImplementedException("Auxiliary commands are not implemented in this version");
    }

    public Task AbsoluteMoveAsync(string profileToken, PtzPosition position)
    {
        // Convert PtzPosition to PtzVector and call existing implementation
        var vector = new PtzVector { X = position.Pan, Y = position.Tilt, Z = position.Zoom };
        // The mapping is Pan to X, Tilt to Y and Zoom to Z, which overload resolution sends to the
        // PtzVector AbsoluteMoveAsync that builds the request.
        return AbsoluteMoveAsync(profileToken, vector);
    }
}
