/*
 * Reads a device's clock over ONVIF SOAP. GetSystemDateAndTimeAsync builds a SOAP 1.2
 * GetSystemDateAndTime envelope, and WsseSoapHeader inserts a WS-Security element only when the
 * authenticator is an IWsseAuthenticator. The Authorization header is whatever the authenticator's
 * GetAuthHeaderAsync returns for the built request. The request is posted to the device service
 * address, and the UTCDateTime element of the reply becomes a DateTime of kind Utc.
 */
using System.Text;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using SyraTra.Core.Authentication;
using SyraTra.Core.Models.Authentication;

namespace SyraTra.Core.DeviceManagement;

/// <summary>
/// ONVIF device management service
/// </summary>
public interface IDeviceManagementService
{
    /// <summary>
    /// Gets the device's clock in UTC
    /// </summary>
    Task<DateTime> GetSystemDateAndTimeAsync();
}

/// <summary>
/// ONVIF device management service client
/// </summary>
public class OnvifDeviceManagementService : IDeviceManagementService
{
    private static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
    private static readonly XNamespace Tds = "http://www.onvif.org/ver10/device/wsdl";
    private static readonly XNamespace Tt = "http://www.onvif.org/ver10/schema";

    private readonly HttpClient _httpClient;
    private readonly OnvifCredentials _credentials;
    private readonly string _deviceEndpoint;
    private readonly ILogger<OnvifDeviceManagementService>? _logger;
    private readonly IAuthenticator _authenticator;

    /// <summary>
    /// Creates the device management client for a device service address
    /// </summary>
    public OnvifDeviceManagementService(HttpClient httpClient, OnvifCredentials credentials, string deviceEndpoint, ILogger<OnvifDeviceManagementService>? logger = null, IAuthenticator? authenticator = null)
    {
        _httpClient = httpClient;
        _credentials = credentials;
        _deviceEndpoint = deviceEndpoint;
        _logger = logger;
        // Without an authenticator the client falls back to WS-Security, so the envelope gets a
        // security element.
        _authenticator = authenticator ?? new WsseAuthenticator();
    }

    /// <inheritdoc />
    public async Task<DateTime> GetSystemDateAndTimeAsync()
    {
        // The empty Header gives WsseSoapHeader.AddTo an existing soap:Header to append the
        // security element to.
        var envelope = new XElement(Soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", Soap),
            new XAttribute(XNamespace.Xmlns + "tds", Tds),
            new XElement(Soap + "Header"),
            new XElement(Soap + "Body", new XElement(Tds + "GetSystemDateAndTime")));

        var request = new HttpRequestMessage(HttpMethod.Post, _deviceEndpoint)
        {
            Content = new StringContent(WsseSoapHeader.AddTo(envelope.ToString(), _authenticator, _credentials), Encoding.UTF8, "application/soap+xml")
        };
        request.Headers.Authorization = await _authenticator.GetAuthHeaderAsync(request, _credentials);

        var response = await _httpClient.SendAsync(request);
        // A non-success status, including a SOAP fault sent with an error code, throws
        // HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();

        // Descendants searches the whole reply, so the element is found however deeply it is
        // nested; a reply without it throws InvalidOperationException.
        var utc = XDocument.Parse(await response.Content.ReadAsStringAsync()).Descendants(Tt + "UTCDateTime").FirstOrDefault()
            ?? throw new InvalidOperationException("UTCDateTime not found in GetSystemDateAndTime response");
        var date = utc.Element(Tt + "Date");
        var time = utc.Element(Tt + "Time");
        // A missing Date or Time gives NullReferenceException, a missing field makes the int cast
        // of a null element throw ArgumentNullException, and a value out of range, such as a Month
        // of 13, makes the DateTime constructor throw ArgumentOutOfRangeException.
        var cameraTime = new DateTime(
            (int)date!.Element(Tt + "Year")!, (int)date.Element(Tt + "Month")!, (int)date.Element(Tt + "Day")!,
            (int)time!.Element(Tt + "Hour")!, (int)time.Element(Tt + "Minute")!, (int)time.Element(Tt + "Second")!,
            DateTimeKind.Utc);

        _logger?.LogDebug("Camera clock is {CameraTime:o}", cameraTime);
        return cameraTime;
    }
}
