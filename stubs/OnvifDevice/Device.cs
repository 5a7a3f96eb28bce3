// Stand-in for an ONVIF camera (see README): the device clock, WS-Discovery, the snapshot and the JSON PTZ resource.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace StandIn;

public sealed partial class OnvifDevice
{
    internal static readonly XNamespace Tds = "http://www.onvif.org/ver10/device/wsdl";
    private static readonly XNamespace Addressing = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
    private static readonly XNamespace WsDiscovery = "http://schemas.xmlsoap.org/ws/2005/04/discovery";
    private UdpClient? _discovery;

    /// <summary>UDP port of the WS-Discovery responder</summary>
    public int DiscoveryPort { get; private set; }

    private void RegisterDevice()
    {
        // DateTimeType is always NTP here, whereas a real ONVIF device reports Manual or NTP
        // according to how its clock is set.
        On(Tds + "GetSystemDateAndTime", _ =>
        {
            var now = DateTime.UtcNow;
            return new XElement(Tds + "GetSystemDateAndTimeResponse",
                new XElement(Tds + "SystemDateAndTime",
                    new XElement(Tt + "DateTimeType", "NTP"),
                    new XElement(Tt + "UTCDateTime",
                        new XElement(Tt + "Date", new XElement(Tt + "Year", now.Year), new XElement(Tt + "Month", now.Month), new XElement(Tt + "Day", now.Day)),
                        new XElement(Tt + "Time", new XElement(Tt + "Hour", now.Hour), new XElement(Tt + "Minute", now.Minute), new XElement(Tt + "Second", now.Second)))));
        });
    }

    private void StartDiscovery()
    {
        // The responder binds a unicast socket on loopback at the configured port and joins no
        // multicast group. Only probes sent straight to DiscoveryPort on this host reach it,
        // unlike a WS-Discovery device, which listens on the multicast group at port 3702.
        _discovery = new UdpClient(new IPEndPoint(IPAddress.Loopback, _options.DiscoveryPort));
        DiscoveryPort = ((IPEndPoint)_discovery.Client.LocalEndPoint!).Port;
        _ = Task.Run(async () =>
        {
            while (!_stopping.IsCancellationRequested)
            {
                UdpReceiveResult probe;
                try
                {
                    probe = await _discovery.ReceiveAsync(_stopping.Token);
                }
                catch (Exception)
                {
                    return;
                }
                var match = ProbeMatch(Encoding.UTF8.GetString(probe.Buffer));
                if (match != null)
                {
                    var reply = Encoding.UTF8.GetBytes(match.ToString(SaveOptions.DisableFormatting));
                    await _discovery.SendAsync(reply, reply.Length, probe.RemoteEndPoint);
                }
            }
        });
    }

    /// <summary>A ProbeMatch for a Probe that asks for a NetworkVideoTransmitter (or for any type), else null</summary>
    private XElement? ProbeMatch(string message)
    {
        XElement probe;
        try
        {
            probe = XElement.Parse(message);
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
        var types = probe.Descendants(WsDiscovery + "Types").FirstOrDefault()?.Value ?? string.Empty;
        var messageId = probe.Descendants(Addressing + "MessageID").FirstOrDefault()?.Value;
        // Only the probe's Types are checked: any Scopes in the probe are ignored and the
        // ProbeMatch lists none. Under WS-Discovery a device answers only probes whose scopes it
        // matches, and ONVIF devices list their scopes.
        if (probe.Descendants(WsDiscovery + "Probe").FirstOrDefault() == null || messageId == null
            || (types.Length > 0 && !types.Contains("NetworkVideoTransmitter")))
        {
            return null;
        }

        return new XElement(Soap12 + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", Soap12),
            new XAttribute(XNamespace.Xmlns + "a", Addressing),
            new XAttribute(XNamespace.Xmlns + "d", WsDiscovery),
            new XElement(Soap12 + "Header",
                new XElement(Addressing + "Action", "http://schemas.xmlsoap.org/ws/2005/04/discovery/ProbeMatches"),
                new XElement(Addressing + "MessageID", $"uuid:{Guid.NewGuid()}"),
                new XElement(Addressing + "RelatesTo", messageId)),
            new XElement(Soap12 + "Body",
                new XElement(WsDiscovery + "ProbeMatches",
                    new XElement(WsDiscovery + "ProbeMatch",
                        new XElement(Addressing + "EndpointReference", new XElement(Addressing + "Address", $"urn:uuid:{_deviceId}")),
                        new XElement(WsDiscovery + "Types", "dn:NetworkVideoTransmitter"),
                        new XElement(WsDiscovery + "XAddrs", DeviceServiceUrl),
                        new XElement(WsDiscovery + "MetadataVersion", 1)))));
    }

    private readonly Guid _deviceId = Guid.NewGuid();

    /// <summary>GET /snapshot/&lt;profile&gt;.jpg, GET /api/ptz/status, POST /api/ptz/absolute; Basic or Digest credentials</summary>
    private async Task HandleHttpResourceAsync(HttpListenerContext context, string path, string body)
    {
        if (!IsValidHttpAuthorization(context.Request))
        {
            await ChallengeAsync(context);
            return;
        }

        var method = context.Request.HttpMethod;
        if (method == "GET" && path.StartsWith("/snapshot/") && path.EndsWith(".jpg"))
        {
            var profile = FindProfile(path["/snapshot/".Length..^".jpg".Length]);
            if (profile == null)
            {
                await WriteAsync(context, 404, "text/plain", Encoding.UTF8.GetBytes("Unknown profile"));
                return;
            }
            // A blank placeholder image: JPEG start and end markers around a comment naming the profile
            var comment = Encoding.ASCII.GetBytes(profile.Token);
            var image = new byte[] { 0xFF, 0xD8, 0xFF, 0xFE, 0, (byte)(comment.Length + 2) }.Concat(comment).Concat(new byte[] { 0xFF, 0xD9 }).ToArray();
            await WriteAsync(context, 200, "image/jpeg", image);
            return;
        }

        if (path == "/api/ptz/absolute" && method == "POST")
        {
            try
            {
                var target = JsonDocument.Parse(body).RootElement;
                MovePtz(target.GetProperty("pan").GetSingle(), target.GetProperty("tilt").GetSingle(), target.GetProperty("zoom").GetSingle());
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or DeviceFault)
            {
                await WriteAsync(context, 400, "text/plain", Encoding.UTF8.GetBytes(ex.Message));
                return;
            }
        }
        else if (path != "/api/ptz/status" || method != "GET")
        {
            await WriteAsync(context, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
            return;
        }

        string json;
        lock (_state)
        {
            json = JsonSerializer.Serialize(new { pan = _pan, tilt = _tilt, zoom = _zoom, moving = _moving });
        }
        await WriteAsync(context, 200, "application/json", Encoding.UTF8.GetBytes(json));
    }
}
