// Stand-in for an ONVIF camera (see README). Not a camera and not a rebuild of one: an HttpListener device on
// 127.0.0.1 that keeps a little state and answers SyraTra.Core's requests in the element names its parsers read.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace StandIn;

/// <summary>Settings of the stand-in camera</summary>
public class OnvifDeviceOptions
{
    /// <summary>HTTP port; 0 takes a free one</summary>
    public int Port { get; set; }

    /// <summary>WS-Discovery UDP port; 0 takes a free one</summary>
    public int DiscoveryPort { get; set; }

    /// <summary>The one user</summary>
    public string User { get; set; } = "admin";

    /// <summary>The user's password</summary>
    public string Password { get; set; } = "admin123";

    /// <summary>Refuse Media1 operations, as a Media2-only camera does</summary>
    public bool Media2Only { get; set; }
}

/// <summary>A SOAP fault the device answers with HTTP 500</summary>
public sealed class DeviceFault(string reason) : Exception(reason);

/// <summary>One SOAP operation: its body element and, at a subscription address, the subscription id</summary>
public sealed record SoapRequest(XElement Operation, string? SubscriptionId)
{
    /// <summary>Trimmed text of the first descendant with this local name</summary>
    public string? Text(string localName) => Operation.Descendants().FirstOrDefault(e => e.Name.LocalName == localName)?.Value.Trim();

    /// <summary>Text of a descendant that must be there</summary>
    public string Required(string localName) => Text(localName) ?? throw new DeviceFault($"{localName} is missing");
}

/// <summary>
/// Stand-in ONVIF camera: device, media (1 and 2), PTZ, imaging, events, recording, replay and search services,
/// WS-Discovery, a snapshot and a JSON resource, with WS-UsernameToken, HTTP Basic and HTTP Digest credentials
/// </summary>
public sealed partial class OnvifDevice : IDisposable
{
    internal static readonly XNamespace Soap12 = "http://www.w3.org/2003/05/soap-envelope";
    internal static readonly XNamespace Soap11 = "http://schemas.xmlsoap.org/soap/envelope/";
    internal static readonly XNamespace Tt = "http://www.onvif.org/ver10/schema";
    internal static readonly XNamespace Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    private const string Realm = "SyraTra stand-in camera";

    private readonly OnvifDeviceOptions _options;
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _stopping = new();
    private readonly object _state = new();
    private readonly Dictionary<XName, Func<SoapRequest, Task<XElement>>> _operations = new();
    private readonly HashSet<string> _issuedNonces = new();

    /// <summary>HTTP port the device listens on</summary>
    public int Port { get; private set; }

    /// <summary>http://127.0.0.1:port</summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}";

    /// <summary>The device service address</summary>
    public string DeviceServiceUrl => BaseUrl + "/onvif/device_service";

    /// <summary>Creates the device with its initial state</summary>
    public OnvifDevice(OnvifDeviceOptions options)
    {
        _options = options;
        RegisterDevice();
        RegisterMedia();
        RegisterPtz();
        RegisterImaging();
        RegisterEvents();
        RegisterRecording();
        RegisterReplay();
        RegisterSearch();
    }

    /// <summary>Starts serving HTTP and WS-Discovery</summary>
    public void Start()
    {
        Port = _options.Port != 0 ? _options.Port : FreeTcpPort();
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        StartDiscovery();
        _ = Task.Run(AcceptAsync);
    }

    /// <summary>Stops the device</summary>
    public void Dispose()
    {
        _stopping.Cancel();
        _listener.Close();
        _discovery?.Dispose();
    }

    private static int FreeTcpPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private void On(XName operation, Func<SoapRequest, XElement> handler) => _operations[operation] = request => Task.FromResult(handler(request));

    private async Task AcceptAsync()
    {
        while (!_stopping.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (_stopping.IsCancellationRequested)
            {
                return;
            }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        try
        {
            var path = context.Request.Url!.AbsolutePath;
            var body = await new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
            if (path.StartsWith("/snapshot/") || path.StartsWith("/api/"))
            {
                await HandleHttpResourceAsync(context, path, body);
            }
            else
            {
                await HandleSoapAsync(context, path, body);
            }
        }
        catch (Exception ex)
        {
            try
            {
                await WriteAsync(context, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message));
            }
            catch (Exception)
            {
                // the client is gone
            }
        }
    }

    private async Task HandleSoapAsync(HttpListenerContext context, string path, string body)
    {
        XElement? envelope = null;
        try
        {
            envelope = XElement.Parse(body);
        }
        catch (XmlException)
        {
        }
        var soap = envelope?.Name.Namespace == Soap11 ? Soap11 : Soap12;
        var operation = envelope?.Element(soap + "Body")?.Elements().FirstOrDefault();

        // ONVIF lets anyone read the clock before authenticating
        if (operation?.Name != Tds + "GetSystemDateAndTime")
        {
            var token = envelope?.Element(soap + "Header")?.Elements(Wsse + "Security").Elements(Wsse + "UsernameToken").FirstOrDefault();
            if (token != null && !IsValidUsernameToken(token))
            {
                await WriteEnvelopeAsync(context, soap, 401, Fault(soap, "Sender", "The security token could not be authenticated"));
                return;
            }
            if (token == null && !IsValidHttpAuthorization(context.Request))
            {
                await ChallengeAsync(context);
                return;
            }
        }

        if (operation == null)
        {
            await WriteEnvelopeAsync(context, soap, 400, Fault(soap, "Sender", "No SOAP body"));
            return;
        }

        var subscription = Regex.Match(path, "^/onvif/subscription_([0-9a-f]+)$");
        try
        {
            if (!_operations.TryGetValue(operation.Name, out var handler))
            {
                throw new DeviceFault($"Operation {operation.Name} is not supported");
            }
            var result = await handler(new SoapRequest(operation, subscription.Success ? subscription.Groups[1].Value : null));
            await WriteEnvelopeAsync(context, soap, 200, result);
        }
        catch (DeviceFault fault)
        {
            // Every DeviceFault is sent as a Sender fault with no ONVIF subcode. ONVIF devices
            // give subcodes such as ter:InvalidArgVal, and they report an unsupported operation as
            // a Receiver fault with ter:ActionNotSupported.
            await WriteEnvelopeAsync(context, soap, 500, Fault(soap, "Sender", fault.Message));
        }
    }

    private bool IsValidUsernameToken(XElement token)
    {
        string? Child(string localName) => token.Elements().FirstOrDefault(e => e.Name.LocalName == localName)?.Value.Trim();
        var password = token.Elements().FirstOrDefault(e => e.Name.LocalName == "Password");
        if (Child("Username") != _options.User || password == null)
        {
            return false;
        }
        if (password.Attribute("Type")?.Value.EndsWith("#PasswordDigest") != true)
        {
            return password.Value == _options.Password;
        }

        try
        {
            var digestInput = Convert.FromBase64String(Child("Nonce") ?? string.Empty)
                .Concat(Encoding.UTF8.GetBytes((Child("Created") ?? string.Empty) + _options.Password)).ToArray();
            return Convert.ToBase64String(SHA1.HashData(digestInput)) == password.Value.Trim();
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private bool IsValidHttpAuthorization(HttpListenerRequest request)
    {
        var authorization = request.Headers["Authorization"];
        if (authorization?.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) == true)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..].Trim())) == $"{_options.User}:{_options.Password}";
            }
            catch (FormatException)
            {
                return false;
            }
        }
        if (authorization?.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase) != true)
        {
            return false;
        }

        var parameters = Regex.Matches(authorization[7..], @"(\w+)\s*=\s*(?:""([^""]*)""|([^\s,]+))")
            .ToDictionary(m => m.Groups[1].Value.ToLowerInvariant(), m => m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
        string P(string name) => parameters.GetValueOrDefault(name) ?? string.Empty;
        lock (_state)
        {
            if (!_issuedNonces.Contains(P("nonce")))
            {
                return false;
            }
        }
        var ha1 = Md5($"{_options.User}:{Realm}:{_options.Password}");
        var ha2 = Md5($"{request.HttpMethod}:{P("uri")}");
        var expected = parameters.ContainsKey("qop")
            ? Md5($"{ha1}:{P("nonce")}:{P("nc")}:{P("cnonce")}:{P("qop")}:{ha2}")
            : Md5($"{ha1}:{P("nonce")}:{ha2}");
        return P("username") == _options.User && P("realm") == Realm && P("response") == expected;
    }

    private static string Md5(string value) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    private async Task ChallengeAsync(HttpListenerContext context)
    {
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        lock (_state)
        {
            _issuedNonces.Add(nonce);
        }
        context.Response.AppendHeader("WWW-Authenticate", $"Digest realm=\"{Realm}\", nonce=\"{nonce}\", qop=\"auth\", algorithm=MD5");
        context.Response.AppendHeader("WWW-Authenticate", $"Basic realm=\"{Realm}\"");
        await WriteAsync(context, 401, "text/plain", Encoding.UTF8.GetBytes("Unauthorized"));
    }

    private static XElement Fault(XNamespace soap, string code, string reason)
    {
        return soap == Soap11
            ? new XElement(soap + "Fault",
                new XElement("faultcode", code == "Sender" ? "s:Client" : "s:Server"),
                new XElement("faultstring", reason))
            : new XElement(soap + "Fault",
                new XElement(soap + "Code", new XElement(soap + "Value", "s:" + code)),
                new XElement(soap + "Reason", new XElement(soap + "Text", new XAttribute(XNamespace.Xml + "lang", "en"), reason)));
    }

    private static Task WriteEnvelopeAsync(HttpListenerContext context, XNamespace soap, int status, XElement content)
    {
        var envelope = new XElement(soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", soap),
            new XAttribute(XNamespace.Xmlns + "tt", Tt),
            new XElement(soap + "Body", content));
        var contentType = soap == Soap11 ? "text/xml; charset=utf-8" : "application/soap+xml; charset=utf-8";
        return WriteAsync(context, status, contentType, Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting)));
    }

    private static async Task WriteAsync(HttpListenerContext context, int status, string contentType, byte[] content)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = content.Length;
        await context.Response.OutputStream.WriteAsync(content);
        context.Response.Close();
    }

    /// <summary>xs:dateTime in UTC</summary>
    private static string Time(DateTime time) => time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
}
