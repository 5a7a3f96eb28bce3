/*
 * Finds ONVIF devices with WS-Discovery. DiscoverDevicesAsync sends one SOAP 1.2 Probe for
 * NetworkVideoTransmitter over UDP to ProbeEndpoint, then reads replies on the same socket until
 * the timeout or the caller's token ends the wait. A reply counts only when its RelatesTo equals
 * the probe's MessageID. The XAddrs of its ProbeMatch entries are split on spaces and added in
 * arrival order, with addresses already collected skipped. ProbeEndpoint can be set to a single
 * host and port instead of the multicast group.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;

namespace SyraTra.Core.Discovery;

/// <summary>
/// Finds ONVIF devices with WS-Discovery
/// </summary>
public interface IOnvifDiscoveryService
{
    /// <summary>
    /// Sends a WS-Discovery Probe and returns the device service addresses that answer before the timeout
    /// </summary>
    Task<List<string>> DiscoverDevicesAsync(TimeSpan timeout, CancellationToken cancellationToken = default);
}

/// <summary>
/// WS-Discovery client: one Probe for NetworkVideoTransmitter devices (SOAP 1.2 over UDP), then the ProbeMatches that answer it
/// </summary>
public class OnvifDiscoveryService : IOnvifDiscoveryService
{
    private static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
    private static readonly XNamespace Addressing = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
    private static readonly XNamespace WsDiscovery = "http://schemas.xmlsoap.org/ws/2005/04/discovery";
    private static readonly XNamespace Network = "http://www.onvif.org/ver10/network/wsdl";

    private readonly ILogger<OnvifDiscoveryService> _logger;

    /// <summary>
    /// Where the Probe is sent: the WS-Discovery multicast group unless set otherwise
    /// </summary>
    public IPEndPoint ProbeEndpoint { get; set; } = new(IPAddress.Parse("239.255.255.250"), 3702);

    /// <summary>
    /// Creates the discovery service
    /// </summary>
    public OnvifDiscoveryService(ILogger<OnvifDiscoveryService> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<List<string>> DiscoverDevicesAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        // A new MessageID for each call lets the RelatesTo check below ignore replies meant for
        // other probes.
        var messageId = $"uuid:{Guid.NewGuid()}";
        var addresses = new List<string>();

        // The probe's anonymous ReplyTo asks devices to answer the sending address and port, so
        // this same client receives the ProbeMatches.
        using var udpClient = new UdpClient(AddressFamily.InterNetwork);
        var probe = Encoding.UTF8.GetBytes(BuildProbe(messageId).ToString(SaveOptions.DisableFormatting));
        await udpClient.SendAsync(probe, probe.Length, ProbeEndpoint);
        _logger.LogDebug("Sent WS-Discovery probe {MessageId} to {Endpoint}", messageId, ProbeEndpoint);

        // The linked source ends the wait on either the timeout or the caller's cancellation. Both
        // only break the loop, so the method returns what has arrived so far instead of throwing.
        // With no answers within the timeout, it returns an empty list.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        while (true)
        {
            UdpReceiveResult reply;
            try
            {
                reply = await udpClient.ReceiveAsync(timeoutSource.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            try
            {
                var envelope = XElement.Parse(Encoding.UTF8.GetString(reply.Buffer));
                // A reply without RelatesTo compares null with the MessageID and is skipped like a
                // reply to another probe.
                if (envelope.Descendants(Addressing + "RelatesTo").FirstOrDefault()?.Value.Trim() != messageId)
                {
                    continue;
                }

                // A ProbeMatch without XAddrs adds nothing, and one whose XAddrs holds two
                // space-separated addresses adds two entries.
                var xAddrs = envelope.Descendants(WsDiscovery + "ProbeMatch")
                    .SelectMany(match => (match.Element(WsDiscovery + "XAddrs")?.Value ?? string.Empty)
                        .Split(' ', StringSplitOptions.RemoveEmptyEntries));
                addresses.AddRange(xAddrs.Where(address => !addresses.Contains(address)));
            }
            catch (Exception ex)
            {
                // A reply that fails to parse is logged and dropped, and listening goes on until
                // the wait ends.
                _logger.LogWarning(ex, "Skipping a WS-Discovery reply from {Sender} that does not parse", reply.RemoteEndPoint);
            }
        }

        _logger.LogInformation("WS-Discovery found {Count} device(s)", addresses.Count);
        return addresses;
    }

    /// <summary>
    /// The dn prefix declared on the envelope is what lets the Types value
    /// dn:NetworkVideoTransmitter resolve to the ONVIF network namespace.
    /// </summary>
    private static XElement BuildProbe(string messageId)
    {
        return new XElement(Soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", Soap),
            new XAttribute(XNamespace.Xmlns + "a", Addressing),
            new XAttribute(XNamespace.Xmlns + "d", WsDiscovery),
            new XAttribute(XNamespace.Xmlns + "dn", Network),
            new XElement(Soap + "Header",
                new XElement(Addressing + "Action", "http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe"),
                new XElement(Addressing + "MessageID", messageId),
                new XElement(Addressing + "ReplyTo",
                    new XElement(Addressing + "Address", "http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous")),
                new XElement(Addressing + "To", "urn:schemas-xmlsoap-org:ws:2005:04:discovery")),
            new XElement(Soap + "Body",
                new XElement(WsDiscovery + "Probe",
                    new XElement(WsDiscovery + "Types", "dn:NetworkVideoTransmitter"))));
    }
}
