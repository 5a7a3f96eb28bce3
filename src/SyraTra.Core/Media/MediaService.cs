/*
 * Chooses and provides a client that fetches media profiles and RTSP stream and snapshot URIs from
 * an ONVIF device over SOAP. MediaServiceFactory probes the device by asking for profiles, first
 * through OnvifMediaService and then through OnvifMedia2Service. It returns the first client that
 * yields at least one profile. OnvifMedia2Service builds each SOAP envelope as a string and adds
 * the authenticator's body header and HTTP Authorization header. It POSTs the envelope to an
 * endpoint derived from the device URL and reads the XML reply with LINQ to XML. The remaining
 * IMediaService members of OnvifMedia2Service return fixed values without contacting the device.
 */
namespace SyraTra.Core.Media;

using SyraTra.Core.Authentication;
using SyraTra.Core.Models.Authentication;
using SyraTra.Core.Models.Media;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Http.Headers;
using System.Xml.Linq;
using System.Text;

/// <summary>
/// Service pro práci s ONVIF Media
/// </summary>
public class MediaServiceFactory
{
    /// <summary>
    /// Shared with every client the factory creates, so all probes and later calls go through the
    /// same HttpClient instance.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<MediaServiceFactory> _logger;

    /// <summary>
    /// Both dependencies are stored as given. The factory holds no per-device state, so one
    /// instance can create clients for many devices.
    /// </summary>
    public MediaServiceFactory(HttpClient httpClient, ILogger<MediaServiceFactory> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <summary>
    /// Create suitable media service based on device capabilities.
    /// </summary>
    public async Task<IMediaService> CreateMediaServiceAsync(OnvifCredentials credentials, string deviceEndpoint, IAuthenticator? authenticator = null)
    {
        // Try Media1 first
        try
        {
            // The probe is a real round trip to the device. Its profile list is only used to
            // decide which client to return and is then discarded.
            var media1 = new OnvifMediaService(_httpClient, credentials, deviceEndpoint, null, authenticator);
            var profiles = await media1.GetMediaProfilesAsync();
            // An empty list is not treated as an error. It falls through to the Media2 attempt
            // exactly as an exception would.
            if (profiles.Any())
            {
                _logger.LogInformation("Using Media1 service");
                return media1;
            }
            _logger.LogInformation("No profiles found using Media1. Trying Media2...");
        }
        catch (Exception ex)
        {
             // Any exception, including network or authentication failures, is only logged at
             // debug level here, so a Media1 failure is never visible to the caller by itself.
             _logger.LogDebug("Media1 not supported: " + ex.Message);
        }

        // Fallback to Media2
        try
        {
            // This probe costs more than one request, because GetMediaProfilesAsync also asks for
            // a stream URI and a snapshot URI per profile. For 2 profiles that is 1 + 2 × 2 = 5
            // POSTs before the client is returned.
            var media2 = new OnvifMedia2Service(_httpClient, credentials, deviceEndpoint, authenticator: authenticator);
            var profiles = await media2.GetMediaProfilesAsync();
            if (profiles.Any())
            {
                _logger.LogInformation("Using Media2 service");
                return media2;
            }
        }
        catch (Exception ex)
        {
             // As with Media1, the exception is swallowed. Its message only reaches the debug log,
             // not the thrown exception below.
             _logger.LogDebug("Media2 not supported: " + ex.Message);
        }

        // Reached when both probes threw or both returned no profiles. The caller gets a plain
        // Exception without the inner causes.
        throw new Exception("No supported Media service found.");
    }
}

/// <summary>
/// Talks to the device's Media2 endpoint. Each public call that contacts the device builds one SOAP
/// envelope, sends it and parses one reply, and none of them cache results between calls.
/// </summary>
public class OnvifMedia2Service : IMediaService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<OnvifMedia2Service>? _logger;
    private readonly OnvifCredentials _credentials;
    /// <summary>
    /// Fixed at construction; every request in this class is POSTed to this single URL.
    /// </summary>
    private readonly string _mediaEndpoint;
    /// <summary>
    /// Used twice per request, once to add to the SOAP body and once to produce the HTTP
    /// Authorization header.
    /// </summary>
    private readonly IAuthenticator _authenticator;

    public OnvifMedia2Service(HttpClient httpClient, OnvifCredentials credentials, string deviceEndpoint, ILogger<OnvifMedia2Service>? logger = null, IAuthenticator? authenticator = null)
    {
        _httpClient = httpClient;
        _credentials = credentials;
        // The Media2 endpoint is derived from the device service endpoint.
        _mediaEndpoint = deviceEndpoint.Replace("/device_service", "/Media2");
        _logger = logger;
        // With no authenticator supplied, each instance creates its own WsseAuthenticator.
        _authenticator = authenticator ?? new WsseAuthenticator();
    }
    
    /// <summary>
    /// Returns the text of the first media-namespace Uri element in the reply. Non-success HTTP
    /// status and a missing or empty Uri both end in an exception, which is logged and rethrown.
    /// </summary>
    public async Task<string> GetSnapshotUri(string profileToken)
    {
        try
        {
            var soapRequest = BuildGetSnapshotUriRequest(profileToken);
            using var request = new HttpRequestMessage(HttpMethod.Post, _mediaEndpoint)
            {
                Content = new StringContent(WsseSoapHeader.AddTo(soapRequest, _authenticator, _credentials), System.Text.Encoding.UTF8, "application/soap+xml")
            };

            // The authenticator receives the fully built request, including its content, before
            // the header is set. Because of this, the content must be assigned before this call.
            var authHeader = await _authenticator.GetAuthHeaderAsync(
                request, 
                _credentials);
            request.Headers.Authorization = authHeader;

            using var response = await _httpClient.SendAsync(request);
            // Turns any non-2xx status, such as 401 from failed authentication, into
            // HttpRequestException before the body is parsed.
            response.EnsureSuccessStatusCode();
            
            var responseContent = await response.Content.ReadAsStringAsync();
            return ParseUri(responseContent);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error getting snapshot URI");
            throw;
        }
    }

    /// <summary>
    /// Returns profiles with their URIs already filled in. Requests run one after another: one
    /// GetProfiles call, then a stream and a snapshot request per profile in document order.
    /// </summary>
    public async Task<List<MediaProfile>> GetMediaProfilesAsync()
    {
        try
        {
            var soapRequest = BuildGetProfilesRequest();
            using var request = new HttpRequestMessage(HttpMethod.Post, _mediaEndpoint)
            {
                Content = new StringContent(WsseSoapHeader.AddTo(soapRequest, _authenticator, _credentials), Encoding.UTF8, "application/soap+xml")
            };

            var authHeader = await _authenticator.GetAuthHeaderAsync(
                request,
                _credentials);
            request.Headers.Authorization = authHeader;

            using var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
            
            var responseContent = await response.Content.ReadAsStringAsync();
            // Logs the whole raw SOAP reply at debug level.
            _logger?.LogDebug("GetProfiles Response: " + responseContent);
            var profiles = ParseMediaProfiles(responseContent);
            
            // Populate stream and snapshot URIs for each profile
            foreach (var profile in profiles)
            {
                // Not guarded. A failed stream URI lookup for any profile aborts the whole call
                // through the outer catch, and profiles already filled in are lost.
                profile.StreamUri = await GetStreamUri(profile.Token);
                try
                {
                    // Snapshot support is optional per profile. A failure here is logged as a
                    // warning and the profile keeps an empty SnapshotUri, so the loop continues.
                    profile.SnapshotUri = await GetSnapshotUri(profile.Token);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "No snapshot available for profile " + profile.Token);
                    profile.SnapshotUri = string.Empty;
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

    public async Task<string> GetStreamUri(string profileToken)
    {
        try
        {
            var soapRequest = BuildGetStreamUriRequest(profileToken);
            using var request = new HttpRequestMessage(HttpMethod.Post, _mediaEndpoint)
            {
                Content = new StringContent(WsseSoapHeader.AddTo(soapRequest, _authenticator, _credentials), Encoding.UTF8, "application/soap+xml")
            };

            var authHeader = await _authenticator.GetAuthHeaderAsync(
                request, 
                _credentials);
            request.Headers.Authorization = authHeader;

            using var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
            
            var responseContent = await response.Content.ReadAsStringAsync();
            return ParseUri(responseContent);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error getting stream URI");
            throw;
        }
    }

    /// <summary>
    /// Takes no parameters, so every call sends the same envelope and asks for all profiles the
    /// device reports.
    /// </summary>
    private string BuildGetProfilesRequest()
    {
        return @"<?xml version=""1.0"" encoding=""UTF-8""?>
<soap:Envelope 
    xmlns:soap=""http://www.w3.org/2003/05/soap-envelope""
    xmlns:ns1=""http://www.onvif.org/ver20/media/wsdl""
    xmlns:tt=""http://www.onvif.org/ver10/schema"">
    <soap:Body>
        <ns1:GetProfiles/>
    </soap:Body>
</soap:Envelope>";
    }

    /// <summary>
    /// The protocol is always RTSP. The token is inserted into the XML text as given.
    /// </summary>
    private string BuildGetStreamUriRequest(string profileToken)
    {
        return $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<soap:Envelope 
    xmlns:soap=""http://www.w3.org/2003/05/soap-envelope""
    xmlns:ns1=""http://www.onvif.org/ver20/media/wsdl""
    xmlns:tt=""http://www.onvif.org/ver10/schema"">
    <soap:Body>
        <ns1:GetStreamUri>
            <ns1:Protocol>RTSP</ns1:Protocol>
            <ns1:ProfileToken>{profileToken}</ns1:ProfileToken>
        </ns1:GetStreamUri>
    </soap:Body>
</soap:Envelope>";
    }

    private string BuildGetSnapshotUriRequest(string profileToken)
    {
        return $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<soap:Envelope 
    xmlns:soap=""http://www.w3.org/2003/05/soap-envelope""
    xmlns:ns1=""http://www.onvif.org/ver20/media/wsdl""
    xmlns:tt=""http://www.onvif.org/ver10/schema"">
    <soap:Body>
        <ns1:GetSnapshotUri>
            <ns1:ProfileToken>{profileToken}</ns1:ProfileToken>
        </ns1:GetSnapshotUri>
    </soap:Body>
</soap:Envelope>";
    }

    /// <summary>
    /// Uses Descendants, so the first Uri in the media namespace is found at any depth, whichever
    /// response wrapper encloses it. Works for both stream and snapshot replies.
    /// </summary>
    private string ParseUri(string soapResponse)
    {
        var doc = XDocument.Parse(soapResponse);
        var tr2 = (XNamespace)"http://www.onvif.org/ver20/media/wsdl";
        
        // Namespace is http://www.onvif.org/ver20/media/wsdl for the Uri element
        // GetStreamUriResponse -> Uri
        
        var uri = doc.Descendants(tr2 + "Uri").FirstOrDefault()?.Value;
        // Covers both a missing element and an element with empty text.
        if (string.IsNullOrEmpty(uri))
        {
            _logger?.LogError("Could not find Uri element in response");
            throw new Exception("URI not found in response");
        }
        return uri;
    }

    private List<MediaProfile> ParseMediaProfiles(string soapResponse)
    {
        var profiles = new List<MediaProfile>();
        var doc = XDocument.Parse(soapResponse);
        // Profile-level elements (Profiles, Name, Configurations and its children) are matched in
        // the Media2 namespace. The fields inside each configuration are matched in the older
        // schema namespace, so a namespace mismatch just leaves a field at its default.
        var tt = (XNamespace)"http://www.onvif.org/ver10/schema";
        var tr2 = (XNamespace)"http://www.onvif.org/ver20/media/wsdl";
        
        // Profiles are in GetProfilesResponse -> Profiles
        var profileElements = doc.Descendants(tr2 + "Profiles");

        foreach (var profile in profileElements)
        {
            var profileModel = new MediaProfile
            {
                Token = profile.Attribute("token")?.Value ?? string.Empty,
                Name = profile.Element(tr2 + "Name")?.Value ?? string.Empty,
                Fixed = bool.Parse(profile.Attribute("fixed")?.Value ?? "false")
            };

            // Element returns only the first match, so only the first Configurations element and
            // its first VideoSource are read.
            var videoSource = profile.Element(tr2 + "Configurations")?.Element(tr2 + "VideoSource");
            if (videoSource != null)
            {
                var bounds = videoSource.Element(tt + "Bounds");
                profileModel.VideoSource = new VideoSourceConfiguration
                {
                    Token = videoSource.Attribute("token")?.Value ?? string.Empty,
                    Name = videoSource.Element(tt + "Name")?.Value ?? string.Empty,
                    SourceToken = videoSource.Element(tt + "SourceToken")?.Value ?? string.Empty,
                    UseCount = int.Parse(videoSource.Element(tt + "UseCount")?.Value ?? "0"),
                    Bounds = bounds != null ? new ViewPort
                    {
                        X = int.Parse(bounds.Attribute("x")?.Value ?? "0"),
                        Y = int.Parse(bounds.Attribute("y")?.Value ?? "0"),
                        Width = int.Parse(bounds.Attribute("width")?.Value ?? "0"),
                        Height = int.Parse(bounds.Attribute("height")?.Value ?? "0")
                    } : null
                };
            }

            var videoEncoder = profile.Element(tr2 + "Configurations")?.Element(tr2 + "VideoEncoder");
            if (videoEncoder != null)
            {
                 profileModel.VideoEncoder = new VideoEncoderConfiguration
                {
                    Token = videoEncoder.Attribute("token")?.Value ?? string.Empty,
                    Name = videoEncoder.Element(tt + "Name")?.Value ?? string.Empty,
                    Encoding = videoEncoder.Element(tt + "Encoding")?.Value ?? string.Empty,
                    Width = int.Parse(videoEncoder.Element(tt + "Resolution")?.Element(tt + "Width")?.Value ?? "0"),
                    Height = int.Parse(videoEncoder.Element(tt + "Resolution")?.Element(tt + "Height")?.Value ?? "0"),
                    Quality = float.Parse(videoEncoder.Element(tt + "Quality")?.Value ?? "0", System.Globalization.CultureInfo.InvariantCulture),
                    FrameRate = (int)float.Parse(videoEncoder.Element(tt + "RateControl")?.Element(tt + "FrameRateLimit")?.Value ?? "0", System.Globalization.CultureInfo.InvariantCulture),
                    Bitrate = int.Parse(videoEncoder.Element(tt + "RateControl")?.Element(tt + "BitrateLimit")?.Value ?? "0")
                };
            }

            // A profile is added even when it has no video source or encoder. Those properties
            // then keep whatever values MediaProfile gives them by default.
            profiles.Add(profileModel);
        }
        return profiles;
    }

    // --- ONLY STUBS BELOW ---
    // Implementations of IMediaService members to satisfy compiler

    public Task<MediaProfile> GetMediaProfileAsync(string profileToken)
    { 
        _logger?.LogWarning("GetMediaProfileAsync not fully implemented in Media2Service");
        return Task.FromResult(new MediaProfile { Token = profileToken, Name = "Default Profile" });
    }

    public Task<VideoEncoderConfiguration> GetVideoEncoderConfigurationAsync(string configurationToken)
    { 
        _logger?.LogWarning("GetVideoEncoderConfigurationAsync not fully implemented in Media2Service");
        return Task.FromResult(new VideoEncoderConfiguration { Token = configurationToken, Name = "Default Configuration", Encoding = "H.264", Width = 1920, Height = 1080, Quality = 5.0f, FrameRate = 25, Bitrate = 4096 });
    }
    
    public Task SetVideoEncoderConfigurationAsync(string profileToken, VideoEncoderConfiguration configuration)
    { 
        _logger?.LogWarning("SetVideoEncoderConfigurationAsync not implemented in Media2Service");
        return Task.CompletedTask;
    }

    // OSD Methods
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

    // Metadata Methods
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
    
    // Multicast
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
