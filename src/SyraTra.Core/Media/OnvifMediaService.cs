/*
 * Calls a camera's ONVIF media service by posting hand-built SOAP 1.2 envelopes and turning the
 * XML replies into media model objects. Every public operation follows the same path: a
 * Build*Request method produces the envelope, SendMediaRequestAsync or SendMediaBoolRequestAsync
 * posts it to the shared _mediaEndpoint, and a Parse* method reads the reply. If the first attempt
 * yields nothing and the endpoint does not yet end in "/Media", the suffix is appended to the
 * field for good and the same envelope is sent once more. Authentication goes either into the SOAP
 * header or into the HTTP Authorization header, chosen once in the constructor. Profile lookups
 * then make further calls per profile to fill in stream, snapshot and audio URIs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using SyraTra.Core.Models.Authentication;
using SyraTra.Core.Models.Media;
using SyraTra.Core.Authentication;
using System.Net;

namespace SyraTra.Core.Media;

/// <summary>
/// Holds one endpoint and one authenticator per instance, so every request from an instance goes to
/// the same device with the same credentials.
/// </summary>
public class OnvifMediaService : IMediaService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<OnvifMediaService>? _logger;
    private readonly OnvifCredentials _credentials;
    /// <summary>
    /// Not readonly because the retry paths rewrite it: the first failing call that sees no
    /// "/Media" suffix appends it, and all later calls, from any method, use and keep the new
    /// value.
    /// </summary>
    private string _mediaEndpoint;
    private readonly IAuthenticator? _authenticator;
    
    /// <summary>
    /// Decides where credentials travel. When true, GetWsseHeader puts a security block in each
    /// envelope and no Authorization header is sent. When false, the authenticator supplies an HTTP
    /// header per request.
    /// </summary>
    private readonly bool _useWsseInSoapHeader;

    public OnvifMediaService(HttpClient httpClient, OnvifCredentials credentials, string mediaEndpoint, ILogger<OnvifMediaService>? logger = null, IAuthenticator? authenticator = null)
    {
        _httpClient = httpClient;
        _credentials = credentials;
        _mediaEndpoint = mediaEndpoint;
        _logger = logger;
        // A missing authenticator becomes a WsseAuthenticator, so _authenticator is never null
        // after construction and the default is WSSE in the SOAP header.
        _authenticator = authenticator ?? new WsseAuthenticator();
        
        // These are type tests, so subclasses of the listed authenticators also turn the flag on.
        // Any other authenticator type leaves it false.
        _useWsseInSoapHeader = _authenticator is WsseAuthenticator ||
                             _authenticator is AxisWsseAuthenticator ||
                             _authenticator is BoschWsseAuthenticator ||
                             _authenticator is SimplifiedAxisAuthenticator ||
                             _authenticator is CorrectAxisAuthenticator ||
                             _authenticator is PhpCompatibleAuthenticator;
                             
        _logger?.LogInformation($"MediaService using {_authenticator.GetType().Name}, WSSE in body: {_useWsseInSoapHeader}");
    }

    /// <summary>
    /// Fetches all profiles, then enriches each one in order with its stream URI, snapshot URI and,
    /// where HasAudio is set, an audio URI. For two profiles with one having audio and no failures,
    /// that is 1 + 2 + 2 + 1 = 6 requests. Any exception, including the one thrown when no profiles
    /// come back, is logged and rethrown.
    /// </summary>
    public async Task<List<MediaProfile>> GetMediaProfilesAsync()
    {
        try
        {
            // First attempt: Call directly on the current _mediaEndpoint.
            string requestXml = BuildGetProfilesRequest();
            // ParseMediaProfiles returns an empty list rather than null when the reply holds no
            // Profiles elements. Null here therefore means a non-success HTTP status, and only
            // that case triggers the retry below.
            var profiles = await SendMediaRequestAsync(requestXml, ParseMediaProfiles);

            // If the call failed and the endpoint doesn’t already end with "/Media", try the fallback.
            if (profiles == null && !_mediaEndpoint.EndsWith("/Media", StringComparison.OrdinalIgnoreCase))
            {
                _logger?.LogInformation("Retrying with /Media appended to the endpoint...");
                // TrimEnd keeps the path from ending with a double slash. For example, "onvif/"
                // becomes "onvif/Media" and "onvif" becomes "onvif/Media".
                _mediaEndpoint = _mediaEndpoint.TrimEnd('/') + "/Media";
                profiles = await SendMediaRequestAsync(requestXml, ParseMediaProfiles);
            }

            if (profiles == null)
            {
                // This throw happens inside the try, so the catch below logs it as an error before
                // it propagates to the caller.
                throw new Exception("Failed to retrieve profiles after endpoint adjustments.");
            }

            // Enrich each profile with stream, snapshot and audio information.
            foreach (var profile in profiles)
            {
                // GetStreamUri catches its own failures and returns an empty string, so one bad
                // profile does not abort the loop.
                profile.StreamUri = await GetStreamUri(profile.Token);

                string snapshotUri = await GetSnapshotUri(profile.Token);
                if (snapshotUri == null)
                {
                    _logger?.LogWarning($"No snapshot available for profile {profile.Name} (Token: {profile.Token}).");
                    profile.SnapshotUri = string.Empty;
                }
                else
                {
                    profile.SnapshotUri = snapshotUri;
                }

                if (profile.HasAudio)
                {
                    try
                    {
                        // Failures here only log a warning, and the profile is still returned with
                        // AudioStreamUri left as it was.
                        profile.AudioStreamUri = await GetAudioStreamUri(profile.Token);
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(ex, "Failed to get audio stream URI for profile " + profile.Name);
                    }
                }
            }

            return profiles;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error getting media profiles");
            throw;
        }
    }

    /// <summary>
    /// Same flow as GetMediaProfilesAsync, but for one profile token: one GetProfile call, possibly
    /// retried, then the same per-profile URI enrichment.
    /// </summary>
    public async Task<MediaProfile> GetMediaProfileAsync(string profileToken)
    {
        try
        {
            string requestXml = BuildGetProfileRequest(profileToken);
            // Yields null both on an HTTP failure and on a 2xx reply without a trt:Profile
            // element, so either case triggers the "/Media" retry.
            var profile = await SendMediaRequestAsync(requestXml, ParseMediaProfile);

            if (profile == null && !_mediaEndpoint.EndsWith("/Media", StringComparison.OrdinalIgnoreCase))
            {
                _logger?.LogInformation("Retrying GetMediaProfileAsync with /Media appended to the endpoint...");
                _mediaEndpoint = _mediaEndpoint.TrimEnd('/') + "/Media";
                profile = await SendMediaRequestAsync(requestXml, ParseMediaProfile);
            }

            if (profile == null)
            {
                throw new Exception("Failed to retrieve profile " + profileToken + ".");
            }

            // Retrieve stream and snapshot URIs using the individual methods.
            profile.StreamUri = await GetStreamUri(profile.Token);
            string snapshotUri = await GetSnapshotUri(profile.Token);
            // The null-coalesce only matters if GetSnapshotUri returns null; it otherwise returns
            // a string or an empty string.
            profile.SnapshotUri = snapshotUri ?? string.Empty;

            if (profile.HasAudio)
            {
                try
                {
                    profile.AudioStreamUri = await GetAudioStreamUri(profile.Token);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Failed to get audio stream URI for profile " + profile.Token);
                }
            }

            return profile;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error getting media profile " + profileToken);
            throw;
        }
    }

    /// <summary>
    /// Reads a single video encoder configuration by its configuration token, not by profile token.
    /// It throws when both attempts return nothing.
    /// </summary>
    public async Task<VideoEncoderConfiguration> GetVideoEncoderConfigurationAsync(string configurationToken)
    {
        try
        {
            string requestXml = BuildGetVideoEncoderConfigurationRequest(configurationToken);
            // The target type Func<string, T?> selects the string overload of
            // ParseVideoEncoderConfiguration. That overload finds the first trt:Configuration
            // element and hands it to the XElement overload.
            var config = await SendMediaRequestAsync(requestXml, ParseVideoEncoderConfiguration);

            if (config == null && !_mediaEndpoint.EndsWith("/Media", StringComparison.OrdinalIgnoreCase))
            {
                _logger?.LogInformation("Retrying GetVideoEncoderConfigurationAsync with /Media appended to the endpoint...");
                _mediaEndpoint = _mediaEndpoint.TrimEnd('/') + "/Media";
                config = await SendMediaRequestAsync(requestXml, ParseVideoEncoderConfiguration);
            }

            if (config == null)
            {
                throw new Exception("Failed to retrieve video encoder configuration " + configurationToken + ".");
            }

            return config;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error getting video encoder configuration " + configurationToken);
            throw;
        }
    }

    /// <summary>
    /// Sends the given configuration with ForcePersistence set. Success requires both a 2xx status
    /// and a reply without a SOAP Fault.
    /// </summary>
    public async Task SetVideoEncoderConfigurationAsync(string profileToken, VideoEncoderConfiguration configuration)
    {
        try
        {
            string requestXml = BuildSetVideoEncoderConfigurationRequest(profileToken, configuration);
            // False covers both a non-success status and a Fault inside a 2xx reply, so a
            // device-side Fault also triggers the "/Media" retry.
            bool success = await SendMediaBoolRequestAsync(requestXml, ParseSetVideoEncoderConfigurationResponse);

            if (!success && !_mediaEndpoint.EndsWith("/Media", StringComparison.OrdinalIgnoreCase))
            {
                _logger?.LogInformation("Retrying SetVideoEncoderConfigurationAsync with /Media appended to the endpoint...");
                _mediaEndpoint = _mediaEndpoint.TrimEnd('/') + "/Media";
                success = await SendMediaBoolRequestAsync(requestXml, ParseSetVideoEncoderConfigurationResponse);
            }

            if (!success)
            {
                throw new Exception("Failed to set video encoder configuration for profile " + profileToken + ".");
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error setting video encoder configuration for profile " + profileToken);
            throw;
        }
    }

    /// <summary>
    /// Never lets an exception escape. Any missing URI, HTTP failure, parse error or authentication
    /// error comes back as an empty string, which callers store directly on the profile.
    /// </summary>
    public async Task<string?> GetStreamUri(string profileToken)
    {
        try
        {
            string requestXml = BuildGetStreamUriRequest(profileToken);
            var streamUri = await SendMediaRequestAsync(requestXml, ParseUri);

            // ParseUri returns an empty string, not null, when no Uri element exists. This retry
            // therefore fires only when SendMediaRequestAsync returns null on a non-success
            // status.
            if (streamUri == null && !_mediaEndpoint.EndsWith("/Media", StringComparison.OrdinalIgnoreCase))
            {
                _logger?.LogInformation("Retrying GetStreamUri with /Media appended to the endpoint...");
                _mediaEndpoint = _mediaEndpoint.TrimEnd('/') + "/Media";
                streamUri = await SendMediaRequestAsync(requestXml, ParseUri);
            }

            if (streamUri == null)
            {
                _logger?.LogWarning($"No stream URI for profile {profileToken}.");
                return string.Empty;
            }

            return streamUri;
        }
        catch (Exception ex)
        {
            // Also reached when XDocument.Parse throws on a malformed reply, or when the
            // authenticator throws in SendMediaRequestAsync.
            _logger?.LogError(ex, "Error getting stream URI");
            return string.Empty;
        }
    }

    /// <summary>
    /// Same contract as GetStreamUri, but it logs no warning when nothing is found; it just returns
    /// an empty string.
    /// </summary>
    public async Task<string?> GetSnapshotUri(string profileToken)
    {
        try
        {
            string requestXml = BuildGetSnapshotUriRequest(profileToken);
            var snapshotUri = await SendMediaRequestAsync(requestXml, ParseUri);

            if (snapshotUri == null && !_mediaEndpoint.EndsWith("/Media", StringComparison.OrdinalIgnoreCase))
            {
                _logger?.LogInformation("Retrying GetSnapshotUri with /Media appended to the endpoint...");
                _mediaEndpoint = _mediaEndpoint.TrimEnd('/') + "/Media";
                snapshotUri = await SendMediaRequestAsync(requestXml, ParseUri);
            }

            return snapshotUri ?? string.Empty;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error getting snapshot URI");
            return string.Empty;
        }
    }

    /// <summary>
    /// Same retry and empty-string contract as GetStreamUri. The request differs only in asking for
    /// UDP transport.
    /// </summary>
    public async Task<string?> GetAudioStreamUri(string profileToken)
    {
        try
        {
            string requestXml = BuildGetAudioStreamUriRequest(profileToken);
            var audioUri = await SendMediaRequestAsync(requestXml, ParseUri);

            if (audioUri == null && !_mediaEndpoint.EndsWith("/Media", StringComparison.OrdinalIgnoreCase))
            {
                _logger?.LogInformation("Retrying GetAudioStreamUri with /Media appended to the endpoint...");
                _mediaEndpoint = _mediaEndpoint.TrimEnd('/') + "/Media";
                audioUri = await SendMediaRequestAsync(requestXml, ParseUri);
            }

            if (audioUri == null)
            {
                _logger?.LogWarning($"No audio stream URI for profile {profileToken}.");
                return string.Empty;
            }

            return audioUri;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error getting audio stream URI");
            return string.Empty;
        }
    }

    /// <summary>
    /// Uses the plain RTSP stream request, so the result is the same URI GetStreamUri would return
    /// for this profile.
    /// </summary>
    public async Task<string?> GetBackchannelUri(string profileToken)
    {
        try
        {
            string requestXml = BuildGetBackchannelUriRequest(profileToken);
            var backchannelUri = await SendMediaRequestAsync(requestXml, ParseUri);

            if (backchannelUri == null && !_mediaEndpoint.EndsWith("/Media", StringComparison.OrdinalIgnoreCase))
            {
                _logger?.LogInformation("Retrying GetBackchannelUri with /Media appended to the endpoint...");
                _mediaEndpoint = _mediaEndpoint.TrimEnd('/') + "/Media";
                backchannelUri = await SendMediaRequestAsync(requestXml, ParseUri);
            }

            if (backchannelUri == null)
            {
                _logger?.LogWarning($"No backchannel URI for profile {profileToken}.");
                return string.Empty;
            }

            return backchannelUri;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error getting backchannel URI");
            return string.Empty;
        }
    }

    /// <summary>
    /// Posts the envelope as application/soap+xml in UTF-8 to the current _mediaEndpoint. It
    /// returns null on a non-success status and otherwise returns whatever the parser yields.
    /// Exceptions from the HTTP call or the parser propagate to the caller.
    /// </summary>
    private async Task<T?> SendMediaRequestAsync<T>(string requestXml, Func<string, T?> parseMethod) where T : class
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _mediaEndpoint)
        {
            Content = new StringContent(requestXml, Encoding.UTF8, "application/soap+xml")
        };

        // Only non-WSSE authenticators add an HTTP header. Each request gets its own header,
        // computed from this request message and the credentials.
        if (!_useWsseInSoapHeader && _authenticator != null)
        {
            try
            {
                var authHeader = await _authenticator.GetAuthHeaderAsync(request, _credentials);
                if (authHeader != null)
                {
                    request.Headers.Authorization = authHeader;
                    _logger?.LogDebug("Added " + authHeader.Scheme + " auth header to media request");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning("Failed to add auth header: " + ex.Message);
                // Rethrowing means an authentication error skips the "/Media" retry and lands in
                // the calling method's catch.
                throw;
            }
        }

        using var response = await _httpClient.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            string responseContent = await response.Content.ReadAsStringAsync();
            // Logs at most the first 500 characters of the error body, to keep large fault pages
            // out of the log.
            _logger?.LogWarning($"Media request failed with {response.StatusCode}. Response: {responseContent?.Substring(0, Math.Min(responseContent.Length, 500))}");
            return null;
        }

        string responseXml = await response.Content.ReadAsStringAsync();
        _logger?.LogDebug("Media Response: " + responseXml);
        // Parser exceptions, such as malformed XML, are not caught here.
        return parseMethod(responseXml);
    }

    /// <summary>
    /// Twin of SendMediaRequestAsync for operations whose result is a yes/no. It returns false
    /// instead of null on a non-success status and logs no response body.
    /// </summary>
    private async Task<bool> SendMediaBoolRequestAsync(string requestXml, Func<string, bool> parseMethod)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _mediaEndpoint)
        {
            Content = new StringContent(requestXml, Encoding.UTF8, "application/soap+xml")
        };

        if (!_useWsseInSoapHeader && _authenticator != null)
        {
            try
            {
                var authHeader = await _authenticator.GetAuthHeaderAsync(request, _credentials);
                if (authHeader != null)
                {
                    request.Headers.Authorization = authHeader;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning("Failed to add auth header: " + ex.Message);
                throw;
            }
        }

        using var response = await _httpClient.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            _logger?.LogWarning($"Media request failed with {response.StatusCode}");
            return false;
        }

        string responseXml = await response.Content.ReadAsStringAsync();
        _logger?.LogDebug("Media Response: " + responseXml);
        return parseMethod(responseXml);
    }

    /// <summary>
    /// Returns the security block only when the flag is on and the authenticator implements
    /// IWsseAuthenticator. Otherwise it returns an empty string, leaving soap:Header empty.
    /// </summary>
    private string GetWsseHeader()
    {
        if (_useWsseInSoapHeader)
        {
            var wsseAuth = _authenticator as IWsseAuthenticator;
            if (wsseAuth != null)
            {
                return wsseAuth.GenerateWsseSecurityHeader(_credentials);
            }
        }
        return "";
    }

    /// <summary>
    /// The header is generated when the envelope is built. Retries resend the same string, so both
    /// attempts carry the same security block.
    /// </summary>
    private string BuildGetProfilesRequest()
    {
        var wsseHeader = GetWsseHeader();

        return @"<?xml version=""1.0"" encoding=""UTF-8""?>
<soap:Envelope 
    xmlns:soap=""http://www.w3.org/2003/05/soap-envelope""
    xmlns:trt=""http://www.onvif.org/ver10/media/wsdl""
    xmlns:tt=""http://www.onvif.org/ver10/schema"">
  <soap:Header>
    " + wsseHeader + @"
  </soap:Header>
  <soap:Body>
    <trt:GetProfiles/>
  </soap:Body>
</soap:Envelope>";
    }

    private string BuildGetProfileRequest(string profileToken)
    {
        var wsseHeader = GetWsseHeader();

        return $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<soap:Envelope 
    xmlns:soap=""http://www.w3.org/2003/05/soap-envelope""
    xmlns:trt=""http://www.onvif.org/ver10/media/wsdl""
    xmlns:tt=""http://www.onvif.org/ver10/schema"">
  <soap:Header>
    {wsseHeader}
  </soap:Header>
  <soap:Body>
    <trt:GetProfile>
      <trt:ProfileToken>{profileToken}</trt:ProfileToken>
    </trt:GetProfile>
  </soap:Body>
</soap:Envelope>";
    }

    private string BuildGetVideoEncoderConfigurationRequest(string configurationToken)
    {
        var wsseHeader = GetWsseHeader();

        // SecurityElement.Escape turns characters such as < and & into entities, so the token
        // cannot break the XML.
        return $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<soap:Envelope 
    xmlns:soap=""http://www.w3.org/2003/05/soap-envelope""
    xmlns:trt=""http://www.onvif.org/ver10/media/wsdl""
    xmlns:tt=""http://www.onvif.org/ver10/schema"">
  <soap:Header>
    {wsseHeader}
  </soap:Header>
  <soap:Body>
    <trt:GetVideoEncoderConfiguration>
      <trt:ConfigurationToken>{SecurityElement.Escape(configurationToken)}</trt:ConfigurationToken>
    </trt:GetVideoEncoderConfiguration>
  </soap:Body>
</soap:Envelope>";
    }

    private string BuildSetVideoEncoderConfigurationRequest(string profileToken, VideoEncoderConfiguration configuration)
    {
        var wsseHeader = GetWsseHeader();

        // UseCount and EncodingInterval are sent as fixed 1, not taken from the configuration.
        // Quality uses the invariant culture, so 5.5 is written as "5.5" and never "5,5".
        return $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<soap:Envelope 
    xmlns:soap=""http://www.w3.org/2003/05/soap-envelope""
    xmlns:trt=""http://www.onvif.org/ver10/media/wsdl""
    xmlns:tt=""http://www.onvif.org/ver10/schema"">
  <soap:Header>
    {wsseHeader}
  </soap:Header>
  <soap:Body>
    <trt:SetVideoEncoderConfiguration>
      <trt:Configuration token=""{SecurityElement.Escape(configuration.Token)}"">
        <tt:Name>{SecurityElement.Escape(configuration.Name)}</tt:Name>
        <tt:UseCount>1</tt:UseCount>
        <tt:Encoding>{configuration.Encoding}</tt:Encoding>
        <tt:Resolution>
          <tt:Width>{configuration.Width}</tt:Width>
          <tt:Height>{configuration.Height}</tt:Height>
        </tt:Resolution>
        <tt:Quality>{configuration.Quality.ToString(CultureInfo.InvariantCulture)}</tt:Quality>
        <tt:RateControl>
          <tt:FrameRateLimit>{configuration.FrameRate}</tt:FrameRateLimit>
          <tt:EncodingInterval>1</tt:EncodingInterval>
          <tt:BitrateLimit>{configuration.Bitrate}</tt:BitrateLimit>
        </tt:RateControl>
      </trt:Configuration>
      <trt:ForcePersistence>true</trt:ForcePersistence>
    </trt:SetVideoEncoderConfiguration>
  </soap:Body>
</soap:Envelope>";
    }

    private string BuildGetStreamUriRequest(string profileToken)
    {
        var wsseHeader = GetWsseHeader();

        // Requests RTP-Unicast over RTSP, the transport the caller stores as the profile's
        // StreamUri.
        return $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<soap:Envelope 
    xmlns:soap=""http://www.w3.org/2003/05/soap-envelope""
    xmlns:trt=""http://www.onvif.org/ver10/media/wsdl""
    xmlns:tt=""http://www.onvif.org/ver10/schema"">
  <soap:Header>
    {wsseHeader}
  </soap:Header>
  <soap:Body>
    <trt:GetStreamUri>
      <trt:StreamSetup>
        <tt:Stream>RTP-Unicast</tt:Stream>
        <tt:Transport>
          <tt:Protocol>RTSP</tt:Protocol>
        </tt:Transport>
      </trt:StreamSetup>
      <trt:ProfileToken>{profileToken}</trt:ProfileToken>
    </trt:GetStreamUri>
  </soap:Body>
</soap:Envelope>";
    }

    private string BuildGetSnapshotUriRequest(string profileToken)
    {
        var wsseHeader = GetWsseHeader();

        return $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<soap:Envelope 
    xmlns:soap=""http://www.w3.org/2003/05/soap-envelope""
    xmlns:trt=""http://www.onvif.org/ver10/media/wsdl""
    xmlns:tt=""http://www.onvif.org/ver10/schema"">
  <soap:Header>
    {wsseHeader}
  </soap:Header>
  <soap:Body>
    <trt:GetSnapshotUri>
      <trt:ProfileToken>{profileToken}</trt:ProfileToken>
    </trt:GetSnapshotUri>
  </soap:Body>
</soap:Envelope>";
    }

    private string BuildGetAudioStreamUriRequest(string profileToken)
    {
        var wsseHeader = GetWsseHeader();

        // Same GetStreamUri operation as the video request, but with UDP as the transport
        // protocol.
        return $@"<?xml version='1.0' encoding='UTF-8'?>
            <soap:Envelope xmlns:soap='http://www.w3.org/2003/05/soap-envelope'
                          xmlns:trt='http://www.onvif.org/ver10/media/wsdl'
                          xmlns:tt='http://www.onvif.org/ver10/schema'>
                <soap:Header>
                {wsseHeader}
                </soap:Header>
                <soap:Body>
                    <trt:GetStreamUri>
                        <trt:StreamSetup>
                            <tt:Stream>RTP-Unicast</tt:Stream>
                            <tt:Transport>
                                <tt:Protocol>UDP</tt:Protocol>
                            </tt:Transport>
                        </trt:StreamSetup>
                        <trt:ProfileToken>{profileToken}</trt:ProfileToken>
                    </trt:GetStreamUri>
                </soap:Body>
            </soap:Envelope>";
    }

    private string BuildGetBackchannelUriRequest(string profileToken)
    {
        // The audio backchannel is opened on the profile's RTSP stream URI
        return BuildGetStreamUriRequest(profileToken);
    }

    /// <summary>
    /// Takes the first tt:Uri element anywhere in the reply. A missing or empty element yields an
    /// empty string, not null, and XDocument.Parse throws on malformed XML.
    /// </summary>
    private string? ParseUri(string soapResponse)
    {
        var xdoc = XDocument.Parse(soapResponse);
        XNamespace tt = "http://www.onvif.org/ver10/schema";
        var uri = xdoc.Descendants(tt + "Uri").FirstOrDefault()?.Value;

        if (string.IsNullOrEmpty(uri))
        {
            _logger?.LogError("Could not find Uri element in response");
            return string.Empty;
        }

        return uri;
    }

    /// <summary>
    /// Builds one MediaProfile per trt:Profiles element. Each sub-configuration that is absent
    /// becomes null, and a reply with no profiles gives an empty list.
    /// </summary>
    private List<MediaProfile> ParseMediaProfiles(string soapResponse)
    {
        var profiles = new List<MediaProfile>();
        var xdoc = XDocument.Parse(soapResponse);

        XNamespace trt = "http://www.onvif.org/ver10/media/wsdl";
        XNamespace tt = "http://www.onvif.org/ver10/schema";

        var profileElements = xdoc.Descendants(trt + "Profiles");
        foreach (var profileElement in profileElements)
        {
            var profile = new MediaProfile
            {
                Token = profileElement.Attribute("token")?.Value ?? string.Empty,
                Name = profileElement.Element(tt + "Name")?.Value ?? string.Empty,
                Fixed = TryParseBool(profileElement.Attribute("fixed")?.Value, false)
            };

            var videoSourceConfig = profileElement.Element(tt + "VideoSourceConfiguration");
            profile.VideoSource = ParseVideoSourceConfiguration(videoSourceConfig);

            var videoEncoderConfig = profileElement.Element(tt + "VideoEncoderConfiguration");
            profile.VideoEncoder = ParseVideoEncoderConfiguration(videoEncoderConfig);

            var ptzConfig = profileElement.Element(tt + "PTZConfiguration");
            profile.PTZ = ParsePTZConfiguration(ptzConfig);

            var audioSourceConfig = profileElement.Element(tt + "AudioSourceConfiguration");
            profile.AudioSource = ParseAudioSourceConfiguration(audioSourceConfig);

            var audioEncoderConfig = profileElement.Element(tt + "AudioEncoderConfiguration");
            profile.AudioEncoder = ParseAudioEncoderConfiguration(audioEncoderConfig);

            profiles.Add(profile);
        }
        return profiles;
    }

    /// <summary>
    /// Reads only the first trt:Profile element, returning null when there is none.
    /// </summary>
    private MediaProfile? ParseMediaProfile(string soapResponse)
    {
        var xdoc = XDocument.Parse(soapResponse);
        XNamespace trt = "http://www.onvif.org/ver10/media/wsdl";
        XNamespace tt = "http://www.onvif.org/ver10/schema";
        var profileElement = xdoc.Descendants(trt + "Profile").FirstOrDefault();

        if (profileElement == null)
            return null;

        var profile = new MediaProfile
        {
            Token = profileElement.Attribute("token")?.Value ?? string.Empty,
            Name = profileElement.Element(tt + "Name")?.Value ?? string.Empty,
            Fixed = TryParseBool(profileElement.Attribute("fixed")?.Value, false)
        };

        var videoSourceConfig = profileElement.Element(tt + "VideoSourceConfiguration");
        profile.VideoSource = ParseVideoSourceConfiguration(videoSourceConfig);
        // Unlike ParseMediaProfiles, this copies the video source's SourceToken into
        // VideoSourceToken when a video source is present.
        if (profile.VideoSource != null)
        {
            profile.VideoSourceToken = profile.VideoSource.SourceToken;
        }

        var videoEncoderConfig = profileElement.Element(tt + "VideoEncoderConfiguration");
        profile.VideoEncoder = ParseVideoEncoderConfiguration(videoEncoderConfig);

        var ptzConfig = profileElement.Element(tt + "PTZConfiguration");
        profile.PTZ = ParsePTZConfiguration(ptzConfig);

        var audioSourceConfig = profileElement.Element(tt + "AudioSourceConfiguration");
        profile.AudioSource = ParseAudioSourceConfiguration(audioSourceConfig);
        
        var audioEncoderConfig = profileElement.Element(tt + "AudioEncoderConfiguration");
        profile.AudioEncoder = ParseAudioEncoderConfiguration(audioEncoderConfig);

        return profile;
    }

    /// <summary>
    /// Returns null when no trt:Configuration element exists, which the caller treats as a failed
    /// attempt.
    /// </summary>
    private VideoEncoderConfiguration? ParseVideoEncoderConfiguration(string soapResponse)
    {
        var xdoc = XDocument.Parse(soapResponse);
        XNamespace trt = "http://www.onvif.org/ver10/media/wsdl";

        var configElement = xdoc.Descendants(trt + "Configuration").FirstOrDefault();
        return ParseVideoEncoderConfiguration(configElement);
    }

    /// <summary>
    /// Any soap:Fault element anywhere in the reply counts as failure. A reply with no Fault counts
    /// as success, even if the body is otherwise empty.
    /// </summary>
    private bool ParseSetVideoEncoderConfigurationResponse(string soapResponse)
    {
        var xdoc = XDocument.Parse(soapResponse);
        XNamespace soap = "http://www.w3.org/2003/05/soap-envelope";
        var faultElement = xdoc.Descendants(soap + "Fault").FirstOrDefault();
        return faultElement == null;
    }

    /// <summary>
    /// Bounds attributes default to 0 when missing or not integers. Bounds itself stays null when
    /// the element is absent. For example, x="0" y="0" width="1920" height="1080" gives a 1920×1080
    /// viewport at the origin.
    /// </summary>
    private VideoSourceConfiguration? ParseVideoSourceConfiguration(XElement? vsConfig)
    {
        if (vsConfig == null)
            return null;

        XNamespace tt = "http://www.onvif.org/ver10/schema";
        var boundsElement = vsConfig.Element(tt + "Bounds");
        
        int x = TryParseInt(boundsElement?.Attribute("x")?.Value, 0);
        int y = TryParseInt(boundsElement?.Attribute("y")?.Value, 0);
        int width = TryParseInt(boundsElement?.Attribute("width")?.Value, 0);
        int height = TryParseInt(boundsElement?.Attribute("height")?.Value, 0);

        var config = new VideoSourceConfiguration
        {
            Token = vsConfig.Attribute("token")?.Value ?? string.Empty,
            Name = vsConfig.Element(tt + "Name")?.Value ?? string.Empty,
            SourceToken = vsConfig.Element(tt + "SourceToken")?.Value ?? string.Empty,
            UseCount = TryParseInt(vsConfig.Element(tt + "UseCount")?.Value, 0),
            Bounds = boundsElement != null ? new ViewPort
            {
                X = x,
                Y = y,
                Width = width,
                Height = height
            } : null
        };

        return config;
    }

    /// <summary>
    /// Flattens the nested ONVIF structure into single fields: FrameRateLimit becomes FrameRate,
    /// BitrateLimit becomes Bitrate, and Resolution/Width and Height become Width and Height.
    /// Missing numbers become 0.
    /// </summary>
    private VideoEncoderConfiguration? ParseVideoEncoderConfiguration(XElement? veConfig)
    {
        if (veConfig == null)
            return null;

        XNamespace tt = "http://www.onvif.org/ver10/schema";
        // Quality is parsed as a double with the invariant culture and then narrowed to float.
        // "4.5" becomes 4.5f, and a missing element becomes 0.
        string qualityStr = veConfig.Element(tt + "Quality")?.Value;
        double qualityDouble = TryParseDouble(qualityStr, 0.0);

        var rateControlElement = veConfig.Element(tt + "RateControl");
        int frameRateLimit = TryParseInt(rateControlElement?.Element(tt + "FrameRateLimit")?.Value, 0);
        int bitrateLimit = TryParseInt(rateControlElement?.Element(tt + "BitrateLimit")?.Value, 0);
        // Kept as the raw text, or null when absent; it is not parsed into a number.
        string guaranteedFrameRate = rateControlElement?.Element(tt + "GuaranteedFrameRate")?.Value;

        var resolutionElement = veConfig.Element(tt + "Resolution");
        int width = TryParseInt(resolutionElement?.Element(tt + "Width")?.Value, 0);
        int height = TryParseInt(resolutionElement?.Element(tt + "Height")?.Value, 0);

        return new VideoEncoderConfiguration
        {
            Token = veConfig.Attribute("token")?.Value ?? string.Empty,
            Name = veConfig.Element(tt + "Name")?.Value ?? string.Empty,
            Encoding = veConfig.Element(tt + "Encoding")?.Value ?? string.Empty,
            Width = width,
            Height = height,
            Quality = (float)qualityDouble,
            FrameRate = frameRateLimit,
            Bitrate = bitrateLimit,
            GuaranteedFrameRate = guaranteedFrameRate
        };
    }

    /// <summary>
    /// Keeps only the token, name and node token of the PTZ configuration.
    /// </summary>
    private PTZConfiguration? ParsePTZConfiguration(XElement? ptzConfig)
    {
        if (ptzConfig == null)
            return null;

        XNamespace tt = "http://www.onvif.org/ver10/schema";
        return new PTZConfiguration
        {
            Token = ptzConfig.Attribute("token")?.Value ?? string.Empty,
            Name = ptzConfig.Element(tt + "Name")?.Value ?? string.Empty,
            NodeToken = ptzConfig.Element(tt + "NodeToken")?.Value ?? string.Empty
        };
    }

    /// <summary>
    /// bool.TryParse accepts "true" or "false" in any letter case. Other text, such as "1", and
    /// null both give the default.
    /// </summary>
    private bool TryParseBool(string input, bool defaultValue)
    {
        return bool.TryParse(input, out bool res) ? res : defaultValue;
    }

    /// <summary>
    /// Uses NumberStyles.Integer with the invariant culture, so surrounding whitespace and a sign
    /// are allowed. "1,000", null and values beyond Int32, such as "3000000000", all give the
    /// default.
    /// </summary>
    private int TryParseInt(string input, int defaultValue)
    {
        return int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result)
            ? result
            : defaultValue;
    }

    /// <summary>
    /// Thousands separators are accepted, so "1,234.5" parses to 1234.5. Null or unparseable text
    /// gives the default.
    /// </summary>
    private double TryParseDouble(string input, double defaultValue)
    {
        return double.TryParse(
            input, NumberStyles.Float | NumberStyles.AllowThousands | NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture, out double result)
            ? result
            : defaultValue;
    }

    private AudioSourceConfiguration? ParseAudioSourceConfiguration(XElement? asConfig)
    {
        if (asConfig == null)
            return null;

        XNamespace tt = "http://www.onvif.org/ver10/schema";

        return new AudioSourceConfiguration
        {
            Token = asConfig.Attribute("token")?.Value ?? string.Empty,
            Name = asConfig.Element(tt + "Name")?.Value ?? string.Empty,
            UseCount = TryParseInt(asConfig.Element(tt + "UseCount")?.Value, 0),
            SourceToken = asConfig.Element(tt + "SourceToken")?.Value ?? string.Empty
        };
    }

    /// <summary>
    /// Missing or non-numeric Bitrate and SampleRate fall back to 64 and 8000. A missing
    /// SessionTimeout becomes "PT60S".
    /// </summary>
    private AudioConfiguration? ParseAudioEncoderConfiguration(XElement? aeConfig)
    {
        if (aeConfig == null)
            return null;

        XNamespace tt = "http://www.onvif.org/ver10/schema";

        var config = new AudioConfiguration
        {
            Token = aeConfig.Attribute("token")?.Value ?? string.Empty,
            Name = aeConfig.Element(tt + "Name")?.Value ?? string.Empty,
            UseCount = TryParseInt(aeConfig.Element(tt + "UseCount")?.Value, 0),
            Bitrate = TryParseInt(aeConfig.Element(tt + "Bitrate")?.Value, 64),
            SampleRate = TryParseInt(aeConfig.Element(tt + "SampleRate")?.Value, 8000),
            SessionTimeout = aeConfig.Element(tt + "SessionTimeout")?.Value ?? "PT60S"
        };

        // An absent or empty Encoding element leaves config.Encoding at whatever
        // AudioConfiguration initialises it to.
        string encoding = aeConfig.Element(tt + "Encoding")?.Value;
        if (!string.IsNullOrEmpty(encoding))
        {
            // The match ignores letter case, so "g711" and "G711" both map to G711.
            switch (encoding.ToUpperInvariant())
            {
                case "G711":
                    config.Encoding = AudioEncoder.G711;
                    break;
                case "G726":
                    config.Encoding = AudioEncoder.G726;
                    break;
                case "AAC":
                    config.Encoding = AudioEncoder.AAC;
                    break;
                case "G722":
                    config.Encoding = AudioEncoder.G722;
                    break;
                case "PCM":
                    config.Encoding = AudioEncoder.PCM;
                    break;
                // Any unrecognised encoding name, for example "OPUS", is stored as G711.
                default:
                    config.Encoding = AudioEncoder.G711;
                    break;
            }
        }

        return config;
    }
    
    // OSD, Metadata & Multicast stubs.
    public Task<List<OsdConfiguration>> GetOsdsAsync()
    {
        _logger?.LogWarning("GetOsdsAsync not implemented");
        return Task.FromResult(new List<OsdConfiguration>());
    }

    public Task<OsdConfiguration> GetOsdAsync(string osdToken)
    {
        _logger?.LogWarning("GetOsdAsync not implemented");
        return Task.FromResult(new OsdConfiguration());
    }

    public Task<string> CreateOsdAsync(OsdConfiguration osdConfiguration)
    {
        _logger?.LogWarning("CreateOsdAsync not implemented");
        return Task.FromResult("osd_stub_token");
    }

    public Task UpdateOsdAsync(OsdConfiguration osdConfiguration)
    {
        _logger?.LogWarning("UpdateOsdAsync not implemented");
        return Task.CompletedTask;
    }

    public Task DeleteOsdAsync(string osdToken)
    {
        _logger?.LogWarning("DeleteOsdAsync not implemented");
        return Task.CompletedTask;
    }

    public Task<OsdConfigurationOptions> GetOsdConfigurationOptionsAsync(string configurationToken)
    {
        _logger?.LogWarning("GetOsdConfigurationOptionsAsync not implemented");
        return Task.FromResult(new OsdConfigurationOptions());
    }

    public Task<List<MetadataConfiguration>> GetMetadataConfigurationsAsync()
    {
        _logger?.LogWarning("GetMetadataConfigurationsAsync not implemented");
        return Task.FromResult(new List<MetadataConfiguration>());
    }

    public Task<MetadataConfiguration> GetMetadataConfigurationAsync(string metadataToken)
    {
        _logger?.LogWarning("GetMetadataConfigurationAsync not implemented");
        return Task.FromResult(new MetadataConfiguration());
    }

    public Task<string> CreateMetadataConfigurationAsync(MetadataConfiguration metadataConfiguration)
    {
        _logger?.LogWarning("CreateMetadataConfigurationAsync not implemented");
        return Task.FromResult("metadata_stub_token");
    }

    public Task UpdateMetadataConfigurationAsync(MetadataConfiguration metadataConfiguration)
    {
        _logger?.LogWarning("UpdateMetadataConfigurationAsync not implemented");
        return Task.CompletedTask;
    }

    public Task DeleteMetadataConfigurationAsync(string metadataToken)
    {
        _logger?.LogWarning("DeleteMetadataConfigurationAsync not implemented");
        return Task.CompletedTask;
    }

    public Task<MetadataConfigurationOptions> GetMetadataConfigurationOptionsAsync(string configurationToken)
    {
        _logger?.LogWarning("GetMetadataConfigurationOptionsAsync not implemented");
        return Task.FromResult(new MetadataConfigurationOptions());
    }

    public Task<MulticastConfiguration> GetMulticastConfigurationAsync(string profileToken)
    {
        _logger?.LogWarning("GetMulticastConfigurationAsync not implemented");
        return Task.FromResult(new MulticastConfiguration());
    }

    public Task SetMulticastConfigurationAsync(string profileToken, MulticastConfiguration configuration)
    {
        _logger?.LogWarning("SetMulticastConfigurationAsync not implemented");
        return Task.CompletedTask;
    }
}
