/*
 * Talks to an ONVIF imaging endpoint over SOAP 1.2. Each of the three device-backed operations
 * builds an envelope string, passes it through WsseSoapHeader.AddTo with the shared authenticator
 * and credentials, sets an Authorization header from the authenticator, and posts it to the single
 * device endpoint. The two read operations then parse the reply with LINQ to XML into
 * ImagingSettings or ImagingOptions, sending every numeric field through ParseNullableFloat so
 * absent or unparsable values become null instead of errors. The remaining interface methods never
 * touch the network: they log a warning when a logger is present and return default objects, zero,
 * false, an empty list or a completed task.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using SyraTra.Core.Authentication;
using SyraTra.Core.Models.Authentication;
using SyraTra.Core.Models.Imaging;

namespace SyraTra.Core.Imaging;

/// <summary>
/// Implementation of ONVIF Imaging Service
/// </summary>
public class OnvifImagingService : IImagingService
{
    /// <summary>
    /// Shared by every device-backed call; no response is buffered beyond ReadAsStringAsync, so
    /// concurrent calls only share the client itself.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// May be null, which is why every log call uses the null-conditional operator.
    /// </summary>
    private readonly ILogger<OnvifImagingService> _logger;
    private readonly OnvifCredentials _credentials;
    /// <summary>
    /// Every request, whatever its operation, is posted to this same URL; the operation is chosen
    /// only by the element inside the SOAP body.
    /// </summary>
    private readonly string _deviceEndpoint;
    private readonly IAuthenticator _authenticator;

    /// <summary>
    /// Only the authenticator gets a default, a new WsseAuthenticator, when none is passed; the
    /// client, credentials and endpoint are stored as given without checks.
    /// </summary>
    public OnvifImagingService(HttpClient httpClient, OnvifCredentials credentials, string deviceEndpoint, ILogger<OnvifImagingService> logger = null, IAuthenticator authenticator = null)
    {
        _httpClient = httpClient;
        _credentials = credentials;
        _deviceEndpoint = deviceEndpoint;
        _logger = logger;
        _authenticator = authenticator ?? new WsseAuthenticator();
    }

    public async Task<ImagingSettings> GetImagingSettingsAsync(string videoSourceToken)
    {
        // The body is built first and then handed to WsseSoapHeader.AddTo together with the
        // authenticator and credentials, so both the SOAP header step and the HTTP header step
        // below use the same credential object.
        var request = new HttpRequestMessage(HttpMethod.Post, _deviceEndpoint)
        {
            Content = new StringContent(WsseSoapHeader.AddTo(BuildGetImagingSettingsRequest(videoSourceToken), _authenticator, _credentials), Encoding.UTF8, "application/soap+xml")
        };

        // Requested after Content is attached, so the authenticator receives the complete request
        // rather than an empty one.
        var authHeader = await _authenticator.GetAuthHeaderAsync(request, _credentials);
        request.Headers.Authorization = authHeader;

        var response = await _httpClient.SendAsync(request);
        // Throws HttpRequestException for any non-2xx status before the body is read, so
        // ParseImagingSettings only ever sees successful replies.
        response.EnsureSuccessStatusCode();

        var responseContent = await response.Content.ReadAsStringAsync();
        return ParseImagingSettings(responseContent);
    }

    public async Task SetImagingSettingsAsync(string videoSourceToken, ImagingSettings settings)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, _deviceEndpoint)
        {
            Content = new StringContent(WsseSoapHeader.AddTo(BuildSetImagingSettingsRequest(videoSourceToken, settings), _authenticator, _credentials), Encoding.UTF8, "application/soap+xml")
        };

        var authHeader = await _authenticator.GetAuthHeaderAsync(request, _credentials);
        request.Headers.Authorization = authHeader;

        // Nothing is read from a successful reply; a non-2xx status surfaces as
        // HttpRequestException from the next line.
        var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }

    public async Task<ImagingOptions> GetImagingOptionsAsync(string videoSourceToken)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, _deviceEndpoint)
        {
            Content = new StringContent(WsseSoapHeader.AddTo(BuildGetImagingOptionsRequest(videoSourceToken), _authenticator, _credentials), Encoding.UTF8, "application/soap+xml")
        };

        var authHeader = await _authenticator.GetAuthHeaderAsync(request, _credentials);
        request.Headers.Authorization = authHeader;

        var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();

        var responseContent = await response.Content.ReadAsStringAsync();
        return ParseImagingOptions(responseContent);
    }

    /// <summary>
    /// The token is interpolated into the XML text as given, with no escaping.
    /// </summary>
    private string BuildGetImagingSettingsRequest(string videoSourceToken)
    {
        return $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<soap:Envelope xmlns:soap=""http://www.w3.org/2003/05/soap-envelope""
               xmlns:tim=""http://www.onvif.org/ver20/imaging/wsdl""
               xmlns:tt=""http://www.onvif.org/ver10/schema"">
  <soap:Body>
    <tim:GetImagingSettings>
      <tim:VideoSourceToken>{videoSourceToken}</tim:VideoSourceToken>
    </tim:GetImagingSettings>
  </soap:Body>
</soap:Envelope>";
    }

    /// <summary>
    /// Writes only the values that are set: a settings object with just Brightness = 0.5 yields a
    /// single tt:Brightness element holding 0.5. Numbers go through InvariantCulture, so 0.5 is
    /// written as 0.5 even under a culture that would print 0,5. Focus is emitted when non-null,
    /// with AutoFocusMode inserted verbatim and DefaultSpeed only when it has a value.
    /// ForcePersistence is always true.
    /// </summary>
    private string BuildSetImagingSettingsRequest(string videoSourceToken, ImagingSettings settings)
    {
        return $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<soap:Envelope xmlns:soap=""http://www.w3.org/2003/05/soap-envelope""
               xmlns:tim=""http://www.onvif.org/ver20/imaging/wsdl""
               xmlns:tt=""http://www.onvif.org/ver10/schema"">
  <soap:Body>
    <tim:SetImagingSettings>
      <tim:VideoSourceToken>{videoSourceToken}</tim:VideoSourceToken>
      <tim:ImagingSettings>
        {(settings.Brightness.HasValue ? $@"<tt:Brightness>{settings.Brightness.Value.ToString(CultureInfo.InvariantCulture)}</tt:Brightness>" : "")}
        {(settings.Contrast.HasValue ? $@"<tt:Contrast>{settings.Contrast.Value.ToString(CultureInfo.InvariantCulture)}</tt:Contrast>" : "")}
        {(settings.ColorSaturation.HasValue ? $@"<tt:ColorSaturation>{settings.ColorSaturation.Value.ToString(CultureInfo.InvariantCulture)}</tt:ColorSaturation>" : "")}
        {(settings.Sharpness.HasValue ? $@"<tt:Sharpness>{settings.Sharpness.Value.ToString(CultureInfo.InvariantCulture)}</tt:Sharpness>" : "")}
        {(settings.Focus != null ? $@"<tt:Focus><tt:AutoFocusMode>{settings.Focus.AutoFocusMode}</tt:AutoFocusMode>{(settings.Focus.DefaultSpeed.HasValue ? $@"<tt:DefaultSpeed>{settings.Focus.DefaultSpeed.Value.ToString(CultureInfo.InvariantCulture)}</tt:DefaultSpeed>" : "")}</tt:Focus>" : "")}
      </tim:ImagingSettings>
      <tim:ForcePersistence>true</tim:ForcePersistence>
    </tim:SetImagingSettings>
  </soap:Body>
</soap:Envelope>";
    }

    /// <summary>
    /// The ONVIF operation name here is GetOptions, which is why ParseImagingOptions looks for
    /// GetOptionsResponse.
    /// </summary>
    private string BuildGetImagingOptionsRequest(string videoSourceToken)
    {
        return $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<soap:Envelope xmlns:soap=""http://www.w3.org/2003/05/soap-envelope""
               xmlns:tim=""http://www.onvif.org/ver20/imaging/wsdl""
               xmlns:tt=""http://www.onvif.org/ver10/schema"">
  <soap:Body>
    <tim:GetOptions>
      <tim:VideoSourceToken>{videoSourceToken}</tim:VideoSourceToken>
    </tim:GetOptions>
  </soap:Body>
</soap:Envelope>";
    }

    private ImagingSettings ParseImagingSettings(string soapResponse)
    {
        // A reply that is not well-formed XML makes XDocument.Parse throw before any lookup.
        var doc = XDocument.Parse(soapResponse);
        XNamespace tt = "http://www.onvif.org/ver10/schema";
        XNamespace tim = "http://www.onvif.org/ver20/imaging/wsdl";
        // Searches the whole document and takes the first tim:ImagingSettings, so envelope and
        // response wrapper depth do not matter.
        var imagingSettings20 = doc.Descendants(tim + "ImagingSettings").FirstOrDefault();

        if (imagingSettings20 == null)
            throw new Exception("ImagingSettings not found in response.");

        // Child values are read from the tt schema namespace even though their parent is in the
        // tim namespace.
        var focusElement = imagingSettings20.Element(tt + "Focus");

        // Each missing child gives null through ParseNullableFloat. A missing Focus element leaves
        // Focus null, while a Focus element without AutoFocusMode gets the string AUTO.
        return new ImagingSettings
        {
            Brightness = ParseNullableFloat(imagingSettings20.Element(tt + "Brightness")?.Value),
            Contrast = ParseNullableFloat(imagingSettings20.Element(tt + "Contrast")?.Value),
            ColorSaturation = ParseNullableFloat(imagingSettings20.Element(tt + "ColorSaturation")?.Value),
            Sharpness = ParseNullableFloat(imagingSettings20.Element(tt + "Sharpness")?.Value),
            Focus = focusElement == null ? null : new FocusConfiguration
            {
                AutoFocusMode = focusElement.Element(tt + "AutoFocusMode")?.Value ?? "AUTO",
                DefaultSpeed = ParseNullableFloat(focusElement.Element(tt + "DefaultSpeed")?.Value)
            }
        };
    }

    private ImagingOptions ParseImagingOptions(string soapResponse)
    {
        var doc = XDocument.Parse(soapResponse);
        XNamespace tim = "http://www.onvif.org/ver20/imaging/wsdl";
        XNamespace tt = "http://www.onvif.org/ver10/schema";

        // Unlike ParseImagingSettings, lookup is two-step: find GetOptionsResponse anywhere, then
        // require tim:ImagingOptions as its direct child. Each step throws its own message when
        // absent.
        var getOptionsResponse = doc.Descendants(tim + "GetOptionsResponse").FirstOrDefault();
        if (getOptionsResponse == null)
            throw new Exception("ImagingOptions not found in response");

        var optionsElement = getOptionsResponse.Element(tim + "ImagingOptions");
        if (optionsElement == null)
            throw new Exception("ImagingOptions data not found");

        // Each range element holds tt:Min and tt:Max children. If a range element is absent, the
        // null-conditional chain makes both its bounds null instead of throwing.
        var brightnessRange = optionsElement.Element(tt + "Brightness");
        var contrastRange = optionsElement.Element(tt + "Contrast");
        var colorRange = optionsElement.Element(tt + "ColorSaturation");
        var sharpnessRange = optionsElement.Element(tt + "Sharpness");

        return new ImagingOptions
        {
            BrightnessMin = ParseNullableFloat(brightnessRange?.Element(tt + "Min")?.Value),
            BrightnessMax = ParseNullableFloat(brightnessRange?.Element(tt + "Max")?.Value),
            ContrastMin = ParseNullableFloat(contrastRange?.Element(tt + "Min")?.Value),
            ContrastMax = ParseNullableFloat(contrastRange?.Element(tt + "Max")?.Value),
            ColorSaturationMin = ParseNullableFloat(colorRange?.Element(tt + "Min")?.Value),
            ColorSaturationMax = ParseNullableFloat(colorRange?.Element(tt + "Max")?.Value),
            SharpnessMin = ParseNullableFloat(sharpnessRange?.Element(tt + "Min")?.Value),
            SharpnessMax = ParseNullableFloat(sharpnessRange?.Element(tt + "Max")?.Value)
        };
    }

    /// <summary>
    /// TryParse treats null as a failure, so missing elements map to null here. NumberStyles.Float
    /// allows signs, a dot decimal point, exponents and surrounding whitespace but no thousands
    /// separators. For example, 1e2 gives 100, while 0,5 fails and gives null.
    /// </summary>
    private float? ParseNullableFloat(string value)
    {
        return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : null;
    }

    // Advanced Imaging Features - Placeholder implementations
    public Task<FocusStatus> GetFocusStatusAsync(string videoSourceToken)
    {
        // Answers locally with Position 0, so callers cannot tell this value from a real focus
        // position of zero.
        _logger?.LogWarning("GetFocusStatusAsync is not fully implemented");
        return Task.FromResult(new FocusStatus { Position = 0 });
    }

    public Task MoveFocusAsync(string videoSourceToken, FocusMove focusMove)
    {
        // Completes immediately without sending anything to the device.
        _logger?.LogWarning("MoveFocusAsync is not fully implemented");
        return Task.CompletedTask;
    }

    public Task StopFocusAsync(string videoSourceToken)
    {
        _logger?.LogWarning("StopFocusAsync is not fully implemented");
        return Task.CompletedTask;
    }

    public Task<AdvancedFocusConfiguration> GetFocusConfigurationAsync(string videoSourceToken)
    {
        // Returns a freshly constructed object with its default property values, not data read
        // from the device.
        _logger?.LogWarning("GetFocusConfigurationAsync is not fully implemented");
        return Task.FromResult(new AdvancedFocusConfiguration());
    }

    public Task SetFocusConfigurationAsync(string videoSourceToken, AdvancedFocusConfiguration configuration)
    {
        _logger?.LogWarning("SetFocusConfigurationAsync is not fully implemented");
        return Task.CompletedTask;
    }

    public Task<IrCutFilterConfiguration> GetIrCutFilterConfigurationAsync(string videoSourceToken)
    {
        // Returns a new default object; the token argument is not used.
        _logger?.LogWarning("GetIrCutFilterConfigurationAsync is not fully implemented");
        return Task.FromResult(new IrCutFilterConfiguration());
    }

    public Task SetIrCutFilterConfigurationAsync(string videoSourceToken, IrCutFilterConfiguration configuration)
    {
        // Completes immediately; the configuration argument is not inspected.
        _logger?.LogWarning("SetIrCutFilterConfigurationAsync is not fully implemented");
        return Task.CompletedTask;
    }

    public Task<WideDynamicRangeSettings> GetWideDynamicRangeSettingsAsync(string videoSourceToken)
    {
        // Returns a new default object without any device call.
        _logger?.LogWarning("GetWideDynamicRangeSettingsAsync is not fully implemented");
        return Task.FromResult(new WideDynamicRangeSettings());
    }

    public Task SetWideDynamicRangeSettingsAsync(string videoSourceToken, WideDynamicRangeSettings settings)
    {
        _logger?.LogWarning("SetWideDynamicRangeSettingsAsync is not fully implemented");
        return Task.CompletedTask;
    }

    public Task<WhiteBalanceSettings> GetWhiteBalanceSettingsAsync(string videoSourceToken)
    {
        // Returns a new default object without any device call.
        _logger?.LogWarning("GetWhiteBalanceSettingsAsync is not fully implemented");
        return Task.FromResult(new WhiteBalanceSettings());
    }

    public Task SetWhiteBalanceSettingsAsync(string videoSourceToken, WhiteBalanceSettings settings)
    {
        _logger?.LogWarning("SetWhiteBalanceSettingsAsync is not fully implemented");
        return Task.CompletedTask;
    }

    public Task<DefoggingSettings> GetDefoggingSettingsAsync(string videoSourceToken)
    {
        // Returns a new default object without any device call.
        _logger?.LogWarning("GetDefoggingSettingsAsync is not fully implemented");
        return Task.FromResult(new DefoggingSettings());
    }

    public Task SetDefoggingSettingsAsync(string videoSourceToken, DefoggingSettings settings)
    {
        _logger?.LogWarning("SetDefoggingSettingsAsync is not fully implemented");
        return Task.CompletedTask;
    }

    public Task<ImageStabilizationSettings> GetImageStabilizationSettingsAsync(string videoSourceToken)
    {
        // Returns a new default object without any device call.
        _logger?.LogWarning("GetImageStabilizationSettingsAsync is not fully implemented");
        return Task.FromResult(new ImageStabilizationSettings());
    }

    public Task SetImageStabilizationSettingsAsync(string videoSourceToken, ImageStabilizationSettings settings)
    {
        _logger?.LogWarning("SetImageStabilizationSettingsAsync is not fully implemented");
        return Task.CompletedTask;
    }

    public Task<List<string>> GetSupportedImagingPresets(string videoSourceToken)
    {
        // Always returns a new empty list, never null.
        _logger?.LogWarning("GetSupportedImagingPresets is not fully implemented");
        return Task.FromResult(new List<string>());
    }

    public Task<bool> ApplyImagingPreset(string videoSourceToken, string presetToken)
    {
        // Always reports false, without any device call.
        _logger?.LogWarning("ApplyImagingPreset is not fully implemented");
        return Task.FromResult(false);
    }
}
