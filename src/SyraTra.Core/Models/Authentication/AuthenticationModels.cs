namespace SyraTra.Core.Models.Authentication;

/// <summary>
/// SOAP envelope version used to talk to an ONVIF device
/// </summary>
public enum OnvifSoapVersion
{
    /// <summary>SOAP 1.1 (text/xml)</summary>
    Soap11,

    /// <summary>SOAP 1.2 (application/soap+xml)</summary>
    Soap12
}

/// <summary>
/// Credentials and connection details of an ONVIF device
/// </summary>
public class OnvifCredentials
{
    /// <summary>User name on the device</summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>Password on the device</summary>
    public string Password { get; set; } = string.Empty;

    /// <summary>Host name or address of the device</summary>
    public string? Host { get; set; }

    /// <summary>Port of the device's ONVIF services</summary>
    public int Port { get; set; }

    /// <summary>SOAP version to use</summary>
    public OnvifSoapVersion SoapVersion { get; set; } = OnvifSoapVersion.Soap12;
}
