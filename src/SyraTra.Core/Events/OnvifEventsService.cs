/*
 * Talks to an ONVIF device's event service using SOAP 1.2 over HTTP POST. It builds request
 * envelopes as strings, sends them either to the fixed events endpoint or to a per-subscription
 * address, and reads replies with LINQ to XML. Pull-point subscriptions are created against the
 * events endpoint and stored in _activeSubscriptions under an extracted id. Later PullMessages,
 * Renew, SetSynchronizationPoint and Unsubscribe calls look that id up and post to the stored
 * address, so a subscription must be created through this same instance first.
 * StartEventMonitoringAsync adds a background loop that long-polls, passes each notification to a
 * callback and renews when expiry is near; its cancellation sources are kept in _monitoringTasks.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using SyraTra.Core.Authentication;
using SyraTra.Core.Models.Authentication;
using SyraTra.Core.Models.Events;

namespace SyraTra.Core.Events;

/// <summary>
/// ONVIF Events service implementation
/// </summary>
public class OnvifEventsService : IEventsService
{
    /// <summary>
    /// Shared for every request; each call builds a new HttpRequestMessage, so no per-request state
    /// is kept on the client.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<OnvifEventsService>? _logger;
    /// <summary>
    /// Passed both to the authenticator for the HTTP header and to the WS-Security header generator
    /// in every Build method.
    /// </summary>
    private readonly OnvifCredentials _credentials;
    /// <summary>
    /// Target for the service-level calls (capabilities, topics, subscription creation);
    /// per-subscription calls go to the address the device returns instead.
    /// </summary>
    private readonly string _eventsEndpoint;
    /// <summary>
    /// When it also implements IWsseAuthenticator, every envelope gets a WS-Security header in
    /// addition to whatever HTTP Authorization header it supplies.
    /// </summary>
    private readonly IAuthenticator _authenticator;

    // Track active subscriptions and their monitoring tasks
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _monitoringTasks = new();
    /// <summary>
    /// Keyed by the id from ExtractSubscriptionId; PullMessages, Renew and SetSynchronizationPoint
    /// throw for ids that are not present. Both dictionaries are concurrent because the background
    /// monitor loops and callers touch them from different threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, EventSubscription> _activeSubscriptions = new();

    /// <summary>
    /// Only stores its arguments; no request is sent until a method is called.
    /// </summary>
    public OnvifEventsService(
        HttpClient httpClient,
        OnvifCredentials credentials,
        string eventsEndpoint,
        ILogger<OnvifEventsService>? logger = null,
        IAuthenticator? authenticator = null)
    {
        _httpClient = httpClient;
        _credentials = credentials;
        _eventsEndpoint = eventsEndpoint;
        _logger = logger;
        // With no authenticator given, WS-Security is used, so envelopes carry a security header
        // by default.
        _authenticator = authenticator ?? new WsseAuthenticator();
    }

    /// <inheritdoc />
    public async Task<EventServiceCapabilities> GetEventPropertiesAsync()
    {
        try
        {
            // The operation sent is GetServiceCapabilities, not GetEventProperties;
            // ParseEventCapabilities then looks for the Capabilities element in the reply.
            var soapRequest = BuildGetEventPropertiesRequest("GetServiceCapabilities");
            var response = await SendEventRequestAsync(soapRequest);
            return ParseEventCapabilities(response);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error getting event properties");
            // Rethrows after logging so callers still see HTTP, XML or parse failures; this
            // pattern repeats in the other public methods.
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<EventSubscription> CreatePullPointSubscriptionAsync(
        TopicFilter? filter = null,
        TimeSpan? initialTerminationTime = null,
        Dictionary<string, string>? subscriptionPolicy = null)
    {
        try
        {
            // Goes to the service endpoint; the reply supplies the subscription's own address,
            // which all later per-subscription calls use.
            var soapRequest = BuildCreatePullPointSubscriptionRequest(filter, initialTerminationTime, subscriptionPolicy);
            var response = await SendEventRequestAsync(soapRequest);
            var subscription = ParseSubscriptionResponse(response);
            
            // Indexer assignment, so if two subscriptions resolve to the same id the newer one
            // replaces the older entry.
            _activeSubscriptions[subscription.SubscriptionId] = subscription;
            return subscription;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error creating pull point subscription");
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<PullMessagesResponse> PullMessagesAsync(
        string subscriptionId, 
        TimeSpan timeout, 
        int messageLimit = 100)
    {
        try
        {
            // Only subscriptions created through this instance and not yet unsubscribed can be
            // pulled; the address is taken from the stored entry.
            if (!_activeSubscriptions.TryGetValue(subscriptionId, out var subscription))
            {
                throw new InvalidOperationException($"Subscription {subscriptionId} not found");
            }

            // The timeout becomes the device-side long-poll wait, and messageLimit caps how many
            // notifications one reply may carry.
            var soapRequest = BuildPullMessagesRequest(timeout, messageLimit);
            var response = await SendSubscriptionRequestAsync(subscription.Address, soapRequest);
            // Notifications that fail to parse are dropped inside ParsePullMessagesResponse rather
            // than failing the whole pull.
            return ParsePullMessagesResponse(response);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error pulling messages for subscription {SubscriptionId}", subscriptionId);
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<EventSubscription> RenewAsync(string subscriptionId, TimeSpan terminationTime)
    {
        try
        {
            // Same lookup rule as PullMessagesAsync: unknown ids throw InvalidOperationException,
            // which is logged and rethrown.
            if (!_activeSubscriptions.TryGetValue(subscriptionId, out var subscription))
            {
                throw new InvalidOperationException($"Subscription {subscriptionId} not found");
            }

            // terminationTime is relative; the request carries an absolute UTC time computed from
            // it at build time.
            var soapRequest = BuildRenewRequest(terminationTime);
            var response = await SendSubscriptionRequestAsync(subscription.Address, soapRequest);
            
            // Parse renewed termination time
            subscription.TerminationTime = ParseTerminationTime(response);
            // The stored object is updated in place and returned, so anyone holding the instance
            // from GetSubscriptionsAsync sees the new time. If the reply has no TerminationTime
            // element it becomes null.
            return subscription;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error renewing subscription {SubscriptionId}", subscriptionId);
            throw;
        }
    }

    /// <inheritdoc />
    public async Task UnsubscribeAsync(string subscriptionId)
    {
        try
        {
            // Unknown ids return quietly, so calling this twice, or after
            // StopEventMonitoringAsync, does nothing.
            if (!_activeSubscriptions.TryGetValue(subscriptionId, out var subscription))
            {
                return; // Already unsubscribed
            }

            var soapRequest = BuildUnsubscribeRequest();
            // The remote call comes first: if it throws, the entry stays in _activeSubscriptions
            // and any monitor loop keeps running.
            await SendSubscriptionRequestAsync(subscription.Address, soapRequest);
            
            // Removing the entry makes a still-running monitor loop fail its next
            // PullMessagesAsync with "not found" until its token is cancelled just below.
            _activeSubscriptions.TryRemove(subscriptionId, out _);
            
            // Only present when the subscription was started by StartEventMonitoringAsync and not
            // already stopped.
            if (_monitoringTasks.TryGetValue(subscriptionId, out var cts))
            {
                cts.Cancel();
                cts.Dispose();
                _monitoringTasks.TryRemove(subscriptionId, out _);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error unsubscribing {SubscriptionId}", subscriptionId);
            throw;
        }
    }

    /// <inheritdoc />
    public Task<List<EventSubscription>> GetSubscriptionsAsync()
    {
        // Returns a snapshot copy; later adds or removes do not change the returned list, but the
        // subscription objects themselves are shared.
        return Task.FromResult(_activeSubscriptions.Values.ToList());
    }

    /// <inheritdoc />
    public async Task SetSynchronizationPointAsync(string subscriptionId)
    {
        try
        {
            if (!_activeSubscriptions.TryGetValue(subscriptionId, out var subscription))
            {
                throw new InvalidOperationException($"Subscription {subscriptionId} not found");
            }

            // The reply body is ignored; success just means the HTTP call did not throw.
            var soapRequest = BuildSetSynchronizationPointRequest();
            await SendSubscriptionRequestAsync(subscription.Address, soapRequest);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error setting synchronization point for {SubscriptionId}", subscriptionId);
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<string> StartEventMonitoringAsync(
        Action<EventNotification> onEventReceived,
        TopicFilter? filter = null,
        CancellationToken cancellationToken = default)
    {
        // Create subscription
        var subscription = await CreatePullPointSubscriptionAsync(filter, TimeSpan.FromHours(1));
        
        // Start monitoring task
        var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source stops the loop when either the caller's token or
        // StopEventMonitoringAsync/UnsubscribeAsync cancels it.
        _monitoringTasks[subscription.SubscriptionId] = cts;

        // Fire-and-forget: the task is not awaited, so errors that escape MonitorEventsAsync are
        // not seen by the caller. If the token is already cancelled, Task.Run does not start the
        // loop.
        _ = Task.Run(async () =>
        {
            await MonitorEventsAsync(subscription.SubscriptionId, onEventReceived, cts.Token);
        }, cts.Token);

        // This id is the handle for StopEventMonitoringAsync and UnsubscribeAsync.
        return subscription.SubscriptionId;
    }

    /// <inheritdoc />
    public async Task StopEventMonitoringAsync(string subscriptionId)
    {
        // Cancelling before unsubscribing stops new pulls first. The entry is gone afterwards, so
        // UnsubscribeAsync skips its own cancel step.
        if (_monitoringTasks.TryGetValue(subscriptionId, out var cts))
        {
            cts.Cancel();
            cts.Dispose();
            _monitoringTasks.TryRemove(subscriptionId, out _);
        }

        // If the id was never tracked, this returns without contacting the device.
        await UnsubscribeAsync(subscriptionId);
    }

    /// <inheritdoc />
    public async Task<List<string>> GetEventTopicsAsync()
    {
        try
        {
            // Uses the default operation name GetEventProperties, whose reply carries the TopicSet
            // read by ParseSupportedTopics.
            var soapRequest = BuildGetEventPropertiesRequest();
            var response = await SendEventRequestAsync(soapRequest);
            return ParseSupportedTopics(response);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error getting event topics");
            throw;
        }
    }

    /// <summary>
    /// Monitors events in a background task
    /// </summary>
    private async Task MonitorEventsAsync(
        string subscriptionId, 
        Action<EventNotification> onEventReceived, 
        CancellationToken cancellationToken)
    {
        // Loops until the token is cancelled; each pass is one long poll followed by an optional
        // renewal.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Waits up to 60 seconds on the device; once UnsubscribeAsync has removed the id,
                // this throws "not found" and the catch path below runs.
                var response = await PullMessagesAsync(subscriptionId, TimeSpan.FromSeconds(60));
                
                foreach (var notification in response.Notifications)
                {
                    // Each callback call is guarded on its own, so one failing handler call
                    // neither skips the remaining notifications nor ends the loop.
                    try
                    {
                        onEventReceived(notification);
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex, "Error in event callback");
                    }
                }

                // Renew subscription if needed
                if (response.TerminationTime != null)
                {
                    // Both times come from the device reply (CurrentTime falls back to local UTC),
                    // which keeps the comparison in the device's clock rather than the local one.
                    var timeUntilExpiry = response.TerminationTime.Value.Subtract(response.CurrentTime);
                    // Example: CurrentTime 12:00:00 and TerminationTime 12:04:00 leave 4 minutes,
                    // which is under 5, so a one-hour renewal is sent; with 12:10:00 nothing is
                    // sent this pass.
                    if (timeUntilExpiry < TimeSpan.FromMinutes(5))
                    {
                        // The renewal runs right after the pull, so even a 60-second poll leaves
                        // plenty of margin before a 5-minute window closes.
                        await RenewAsync(subscriptionId, TimeSpan.FromHours(1));
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error monitoring events");
                // Backs off 5 seconds after any failure before the next pull. If cancellation
                // happens during this wait, Task.Delay throws and that exception ends the
                // background task.
                await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
            }
        }
    }

    /// <summary>
    /// Sends an event service request to the primary events endpoint
    /// </summary>
    private async Task<string> SendEventRequestAsync(string requestXml)
    {
        // SOAP 1.2 uses the application/soap+xml content type with no separate SOAPAction header.
        var request = new HttpRequestMessage(HttpMethod.Post, _eventsEndpoint)
        {
            Content = new StringContent(requestXml, Encoding.UTF8, "application/soap+xml")
        };

        // The authenticator sees the fully built request, so it can use its method and URI; a null
        // result means no HTTP Authorization header is set.
        var authHeader = await _authenticator.GetAuthHeaderAsync(request, _credentials);
        if (authHeader != null)
        {
            request.Headers.Authorization = authHeader;
        }

        var response = await _httpClient.SendAsync(request);
        // A non-2xx status, including a SOAP fault sent with HTTP 500, surfaces as
        // HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Sends a request to a subscription-specific endpoint
    /// </summary>
    private async Task<string> SendSubscriptionRequestAsync(string endpoint, string requestXml)
    {
        // Same steps as SendEventRequestAsync; only the target differs, being the subscription
        // address returned by the device.
        var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(requestXml, Encoding.UTF8, "application/soap+xml")
        };

        var authHeader = await _authenticator.GetAuthHeaderAsync(request, _credentials);
        if (authHeader != null)
        {
            request.Headers.Authorization = authHeader;
        }

        var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Builds GetEventProperties SOAP request, or another event service request without parameters
    /// </summary>
    private string BuildGetEventPropertiesRequest(string operation = "GetEventProperties")
    {
        // A security header is generated for each envelope built, and only when the authenticator
        // supports WS-Security; otherwise the SOAP header is left empty.
        var securityHeader = _authenticator is IWsseAuthenticator wsse
            ? wsse.GenerateWsseSecurityHeader(_credentials)
            : "";
        // The operation name is placed as an empty element in the events namespace, so only
        // parameterless operations can be sent this way.
        var soapRequest = $@"<?xml version='1.0' encoding='UTF-8'?>
<soap:Envelope xmlns:soap='http://www.w3.org/2003/05/soap-envelope'
               xmlns:wsa='http://www.w3.org/2005/08/addressing'
               xmlns:tev='http://www.onvif.org/ver10/events/wsdl'>
    <soap:Header>{securityHeader}</soap:Header>
    <soap:Body>
        <tev:{operation}/>
    </soap:Body>
</soap:Envelope>";

        return soapRequest;
    }

    /// <summary>
    /// Builds CreatePullPointSubscription SOAP request
    /// </summary>
    private string BuildCreatePullPointSubscriptionRequest(
        TopicFilter? filter,
        TimeSpan? initialTerminationTime,
        Dictionary<string, string>? subscriptionPolicy)
    {
        // Filter and termination time are optional; each one adds its element to the body only
        // when supplied.
        var securityHeader = _authenticator is IWsseAuthenticator wsse
            ? wsse.GenerateWsseSecurityHeader(_credentials)
            : "";
        var filterXml = "";
        if (filter != null)
        {
            // Only the topic expression is sent, with the ConcreteSet dialect; other TopicFilter
            // content is not used here.
            filterXml = $@"
        <wsnt:Filter>
            <wsnt:TopicExpression Dialect='http://www.onvif.org/ver10/tev/topicExpression/ConcreteSet'>
                {filter.TopicExpression}
            </wsnt:TopicExpression>
        </wsnt:Filter>";
        }

        var terminationTimeXml = "";
        if (initialTerminationTime.HasValue)
        {
            // The relative lifetime is turned into an absolute UTC time. Example: a one-hour value
            // sent at 10:00:00.000Z becomes 11:00:00.000Z, formatted with invariant culture so the
            // separators do not vary by locale.
            var terminationTime = DateTime.UtcNow.Add(initialTerminationTime.Value);
            terminationTimeXml = $@"
        <wsnt:InitialTerminationTime>
            {terminationTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture)}
        </wsnt:InitialTerminationTime>";
        }

        var soapRequest = $@"<?xml version='1.0' encoding='UTF-8'?>
<soap:Envelope xmlns:soap='http://www.w3.org/2003/05/soap-envelope'
               xmlns:wsa='http://www.w3.org/2005/08/addressing'
               xmlns:tev='http://www.onvif.org/ver10/events/wsdl'
               xmlns:wsnt='http://docs.oasis-open.org/wsn/b-2'>
    <soap:Header>{securityHeader}</soap:Header>
    <soap:Body>
        <tev:CreatePullPointSubscription>
            {filterXml}
            {terminationTimeXml}
        </tev:CreatePullPointSubscription>
    </soap:Body>
</soap:Envelope>";

        return soapRequest;
    }

    /// <summary>
    /// Builds PullMessages SOAP request
    /// </summary>
    private string BuildPullMessagesRequest(TimeSpan timeout, int messageLimit)
    {
        var securityHeader = _authenticator is IWsseAuthenticator wsse
            ? wsse.GenerateWsseSecurityHeader(_credentials)
            : "";
        // The timeout becomes an ISO 8601 duration in whole seconds, truncated: 60 seconds gives
        // PT60S, 90 seconds gives PT90S, and 1.9 seconds gives PT1S.
        var soapRequest = $@"<?xml version='1.0' encoding='UTF-8'?>
<soap:Envelope xmlns:soap='http://www.w3.org/2003/05/soap-envelope'
               xmlns:wsa='http://www.w3.org/2005/08/addressing'
               xmlns:tev='http://www.onvif.org/ver10/events/wsdl'>
    <soap:Header>{securityHeader}</soap:Header>
    <soap:Body>
        <tev:PullMessages>
            <tev:Timeout>PT{(int)timeout.TotalSeconds}S</tev:Timeout>
            <tev:MessageLimit>{messageLimit}</tev:MessageLimit>
        </tev:PullMessages>
    </soap:Body>
</soap:Envelope>";

        return soapRequest;
    }

    /// <summary>
    /// Builds Renew SOAP request
    /// </summary>
    private string BuildRenewRequest(TimeSpan terminationTime)
    {
        var securityHeader = _authenticator is IWsseAuthenticator wsse
            ? wsse.GenerateWsseSecurityHeader(_credentials)
            : "";
        // Despite its name this is a DateTime; it is formatted below into the same millisecond UTC
        // format as InitialTerminationTime.
        var terminationTimeStr = DateTime.UtcNow.Add(terminationTime);
        var soapRequest = $@"<?xml version='1.0' encoding='UTF-8'?>
<soap:Envelope xmlns:soap='http://www.w3.org/2003/05/soap-envelope'
               xmlns:wsa='http://www.w3.org/2005/08/addressing'
               xmlns:wsnt='http://docs.oasis-open.org/wsn/b-2'>
    <soap:Header>{securityHeader}</soap:Header>
    <soap:Body>
        <wsnt:Renew>
            <wsnt:TerminationTime>{terminationTimeStr.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture)}</wsnt:TerminationTime>
        </wsnt:Renew>
    </soap:Body>
</soap:Envelope>";

        return soapRequest;
    }

    /// <summary>
    /// Builds Unsubscribe SOAP request
    /// </summary>
    private string BuildUnsubscribeRequest()
    {
        var securityHeader = _authenticator is IWsseAuthenticator wsse
            ? wsse.GenerateWsseSecurityHeader(_credentials)
            : "";
        // The body has no subscription id; the device identifies the subscription by the address
        // this envelope is posted to.
        var soapRequest = $@"<?xml version='1.0' encoding='UTF-8'?>
<soap:Envelope xmlns:soap='http://www.w3.org/2003/05/soap-envelope'
               xmlns:wsa='http://www.w3.org/2005/08/addressing'
               xmlns:wsnt='http://docs.oasis-open.org/wsn/b-2'>
    <soap:Header>{securityHeader}</soap:Header>
    <soap:Body>
        <wsnt:Unsubscribe/>
    </soap:Body>
</soap:Envelope>";

        return soapRequest;
    }

    /// <summary>
    /// Builds SetSynchronizationPoint SOAP request
    /// </summary>
    private string BuildSetSynchronizationPointRequest()
    {
        var securityHeader = _authenticator is IWsseAuthenticator wsse
            ? wsse.GenerateWsseSecurityHeader(_credentials)
            : "";
        // Like Unsubscribe, this targets the subscription address; the device then re-sends
        // current property states to that subscription.
        var soapRequest = $@"<?xml version='1.0' encoding='UTF-8'?>
<soap:Envelope xmlns:soap='http://www.w3.org/2003/05/soap-envelope'
               xmlns:wsa='http://www.w3.org/2005/08/addressing'
               xmlns:tev='http://www.onvif.org/ver10/events/wsdl'>
    <soap:Header>{securityHeader}</soap:Header>
    <soap:Body>
        <tev:SetSynchronizationPoint/>
    </soap:Body>
</soap:Envelope>";

        return soapRequest;
    }

    /// <summary>
    /// Parses event capabilities from SOAP response
    /// </summary>
    private EventServiceCapabilities ParseEventCapabilities(string soapResponse)
    {
        // Malformed XML throws here and reaches the caller through GetEventPropertiesAsync's catch
        // and rethrow.
        var doc = XDocument.Parse(soapResponse);
        var ns = (XNamespace)"http://www.onvif.org/ver10/events/wsdl";
        
        // If no Capabilities element is found, a default-constructed object is returned rather
        // than an error.
        var capabilitiesElement = doc.Descendants(ns + "Capabilities").FirstOrDefault();
        if (capabilitiesElement == null)
        {
            return new EventServiceCapabilities();
        }

        // Missing attributes fall back to false or 1. Present values must parse exactly:
        // bool.Parse rejects "1", and int.Parse rejects non-integers, both throwing
        // FormatException.
        return new EventServiceCapabilities
        {
            WSPullPointSupport = bool.Parse(capabilitiesElement.Attribute("WSPullPointSupport")?.Value ?? "false"),
            WSPausableSubscriptionManagerInterfaceSupport = bool.Parse(capabilitiesElement.Attribute("WSPausableSubscriptionManagerInterfaceSupport")?.Value ?? "false"),
            MaxNotificationProducers = int.Parse(capabilitiesElement.Attribute("MaxNotificationProducers")?.Value ?? "1"),
            MaxPullPoints = int.Parse(capabilitiesElement.Attribute("MaxPullPoints")?.Value ?? "1"),
            PersistentNotificationStorage = bool.Parse(capabilitiesElement.Attribute("PersistentNotificationStorage")?.Value ?? "false")
        };
    }

    /// <summary>
    /// Parses subscription response from SOAP response
    /// </summary>
    private EventSubscription ParseSubscriptionResponse(string soapResponse)
    {
        var doc = XDocument.Parse(soapResponse);
        var ns = (XNamespace)"http://www.onvif.org/ver10/events/wsdl";
        var nsAddr = (XNamespace)"http://www.w3.org/2005/08/addressing";
        var nsWsn = (XNamespace)"http://docs.oasis-open.org/wsn/b-2";
        
        // Without this element the reply is treated as invalid and creation throws, so nothing is
        // stored in _activeSubscriptions.
        var responseElement = doc.Descendants(ns + "CreatePullPointSubscriptionResponse").FirstOrDefault();
        if (responseElement == null)
        {
            throw new InvalidOperationException("Invalid subscription response");
        }

        var subscriptionRef = responseElement.Element(ns + "SubscriptionReference");
        // A missing Address yields an empty string, which ExtractSubscriptionId can only resolve
        // through ReferenceParameters or a new GUID.
        var address = subscriptionRef?.Element(nsAddr + "Address")?.Value ?? "";
        // The reference element is passed along so the id can also come from its
        // ReferenceParameters when the address has no usable part.
        var subscriptionId = ExtractSubscriptionId(address, subscriptionRef);

        // CurrentTime and TerminationTime are read from the WS-Notification namespace, not the
        // ONVIF events namespace.
        var currentTime = responseElement.Element(nsWsn + "CurrentTime")?.Value;
        var terminationTime = responseElement.Element(nsWsn + "TerminationTime")?.Value;

        // CreatedAt uses the local clock, while CurrentTime and TerminationTime are the device's
        // values and may be null when missing or unparseable.
        return new EventSubscription
        {
            SubscriptionId = subscriptionId,
            Address = address,
            CreatedAt = DateTime.UtcNow,
            CurrentTime = ParseDateTime(currentTime),
            TerminationTime = ParseDateTime(terminationTime),
            IsActive = true
        };
    }

    /// <summary>
    /// Parses pull messages response from SOAP response
    /// </summary>
    private PullMessagesResponse ParsePullMessagesResponse(string soapResponse)
    {
        var doc = XDocument.Parse(soapResponse);
        var ns = (XNamespace)"http://www.onvif.org/ver10/events/wsdl";
        var nsWsn = (XNamespace)"http://docs.oasis-open.org/wsn/b-2";
        
        // A reply without PullMessagesResponse gives an empty result rather than an error.
        var responseElement = doc.Descendants(ns + "PullMessagesResponse").FirstOrDefault();
        if (responseElement == null)
        {
            return new PullMessagesResponse();
        }

        var notifications = new List<EventNotification>();
        // Only direct children are read, so notifications nested deeper are not collected.
        var messages = responseElement.Elements(nsWsn + "NotificationMessage");
        
        foreach (var message in messages)
        {
            var notification = ParseNotificationMessage(message);
            if (notification != null)
            {
                notifications.Add(notification);
            }
        }

        // CurrentTime falls back to local UTC so the monitor's expiry arithmetic always has a
        // value; TerminationTime stays null when absent, which skips renewal.
        return new PullMessagesResponse
        {
            Notifications = notifications,
            CurrentTime = ParseDateTime(responseElement.Element(nsWsn + "CurrentTime")?.Value) ?? DateTime.UtcNow,
            TerminationTime = ParseDateTime(responseElement.Element(nsWsn + "TerminationTime")?.Value)
        };
    }

    /// <summary>
    /// Parses individual notification message
    /// </summary>
    private EventNotification? ParseNotificationMessage(XElement message)
    {
        // Any failure while reading one message is logged and turns into null, so the caller drops
        // just that notification.
        try
        {
            var nsWsn = (XNamespace)"http://docs.oasis-open.org/wsn/b-2";
            var nsTns = (XNamespace)"http://www.onvif.org/ver10/schema";
            
            var topicElement = message.Element(nsWsn + "Topic");
            var topic = topicElement?.Value ?? "";
            
            // The ONVIF payload sits in a tt:Message element nested inside the wsnt:Message
            // wrapper.
            var messageElement = message.Element(nsWsn + "Message")?.Element(nsTns + "Message");
            // Falls back to local UTC when the UtcTime attribute is missing or unparseable.
            var utcTime = ParseDateTime(messageElement?.Attribute("UtcTime")?.Value);
            
            // The type is guessed from the topic text by substring match; the whole message XML is
            // kept in RawMessage.
            var notification = new EventNotification
            {
                Topic = topic,
                UtcTime = utcTime ?? DateTime.UtcNow,
                Type = DetermineEventType(topic),
                RawMessage = message.ToString()
            };

            // Parse source information
            var source = messageElement?.Element(nsTns + "Source");
            // Source items get a "Source." prefix so they do not share keys with Data items of the
            // same name, for example Source.VideoSourceToken next to State.
            if (source != null)
            {
                foreach (var item in source.Elements(nsTns + "SimpleItem"))
                {
                    var name = item.Attribute("Name")?.Value;
                    var value = item.Attribute("Value")?.Value;
                    if (name != null && value != null)
                    {
                        notification.Data[$"Source.{name}"] = value;
                    }
                }
            }

            // Parse data
            var data = messageElement?.Element(nsTns + "Data");
            // Data items are stored under their bare names; items with no Name or no Value
            // attribute are skipped.
            if (data != null)
            {
                foreach (var item in data.Elements(nsTns + "SimpleItem"))
                {
                    var name = item.Attribute("Name")?.Value;
                    var value = item.Attribute("Value")?.Value;
                    if (name != null && value != null)
                    {
                        notification.Data[name] = value;
                    }
                }
            }

            // Parse key
            var key = messageElement?.Element(nsTns + "Key");
            // Key item values are joined with dots in document order, and a missing Value adds an
            // empty segment: values "1", none, "3" give "1..3".
            if (key != null)
            {
                var keyItems = key.Elements(nsTns + "SimpleItem");
                notification.Key = string.Join(".", keyItems.Select(i => i.Attribute("Value")?.Value ?? ""));
            }

            return notification;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error parsing notification message");
            return null;
        }
    }

    /// <summary>
    /// Parses supported topics from SOAP response
    /// </summary>
    private List<string> ParseSupportedTopics(string soapResponse)
    {
        // Parse errors are logged and swallowed, so an unreadable reply gives an empty list rather
        // than an exception.
        var topics = new List<string>();
        
        try
        {
            var doc = XDocument.Parse(soapResponse);
            var nsWstop = (XNamespace)"http://docs.oasis-open.org/wsn/t-1";

            // Only the first TopicSet found anywhere in the reply is walked.
            var topicSet = doc.Descendants(nsWstop + "TopicSet").FirstOrDefault();
            if (topicSet != null)
            {
                ParseTopicSetRecursive(topicSet, "", topics);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error parsing supported topics");
        }

        return topics;
    }

    /// <summary>
    /// Recursively parses topic set structure
    /// </summary>
    private void ParseTopicSetRecursive(XElement element, string parentPath, List<string> topics)
    {
        // ONVIF schema elements such as the message descriptions are skipped, so only topic-tree
        // nodes become paths.
        foreach (var child in element.Elements().Where(e => e.Name.Namespace != "http://www.onvif.org/ver10/schema"))
        {
            var topicName = child.Name.LocalName;
            // Paths join local names with slashes and drop namespace prefixes: RuleEngine >
            // CellMotionDetector > Motion yields "RuleEngine", "RuleEngine/CellMotionDetector" and
            // "RuleEngine/CellMotionDetector/Motion".
            var currentPath = string.IsNullOrEmpty(parentPath) ? topicName : $"{parentPath}/{topicName}";
            
            topics.Add(currentPath);
            // Intermediate nodes are added as well as leaves, each in depth-first order before its
            // children.
            ParseTopicSetRecursive(child, currentPath, topics);
        }
    }

    /// <summary>
    /// Determines event type from topic
    /// </summary>
    private EventType DetermineEventType(string topic)
    {
        // Checks are case-insensitive and the first match wins, so order matters: a topic
        // containing both "Recording" and "Storage" is RecordingJobState, and any topic containing
        // "Motion" is MotionDetection whatever follows.
        if (topic.Contains("Motion", StringComparison.OrdinalIgnoreCase))
            return EventType.MotionDetection;
        if (topic.Contains("Tamper", StringComparison.OrdinalIgnoreCase))
            return EventType.TamperDetection;
        if (topic.Contains("Audio", StringComparison.OrdinalIgnoreCase))
            return EventType.AudioDetection;
        if (topic.Contains("LineDetector", StringComparison.OrdinalIgnoreCase))
            return EventType.LineDetection;
        if (topic.Contains("FieldDetector", StringComparison.OrdinalIgnoreCase))
            return EventType.FieldDetection;
        if (topic.Contains("DigitalInput", StringComparison.OrdinalIgnoreCase))
            return EventType.DigitalInput;
        if (topic.Contains("RelayOutput", StringComparison.OrdinalIgnoreCase))
            return EventType.RelayOutput;
        if (topic.Contains("Recording", StringComparison.OrdinalIgnoreCase))
            return EventType.RecordingJobState;
        if (topic.Contains("Storage", StringComparison.OrdinalIgnoreCase))
            return EventType.StorageFailure;
        if (topic.Contains("PTZ", StringComparison.OrdinalIgnoreCase))
            return EventType.PTZPresetReached;
        if (topic.Contains("FirmwareUpgrade", StringComparison.OrdinalIgnoreCase))
            return EventType.FirmwareUpgrade;
        if (topic.Contains("SystemReboot", StringComparison.OrdinalIgnoreCase))
            return EventType.SystemReboot;

        return EventType.Unknown;
    }

    /// <summary>
    /// Extracts subscription ID from address and subscription reference
    /// </summary>
    private string ExtractSubscriptionId(string address, XElement? subscriptionReference)
    {
        // Try to extract from address path
        var addressParts = address.Split('/');
        if (addressParts.Length > 0)
        {
            // Takes the final path segment of the address, for example "Subscription_42" from
            // ".../onvif/Subscription_42".
            var lastPart = addressParts[^1];
            if (lastPart.Contains("_"))
            {
                var parts = lastPart.Split('_');
                // Keeps the text after the last underscore: "Subscription_42" gives "42", and
                // "a_b_7" gives "7".
                return parts[^1]; // Last part after underscore
            }
        }

        // Try to extract from reference parameters
        var nsAddr = (XNamespace)"http://www.w3.org/2005/08/addressing";
        var referenceParams = subscriptionReference?.Element(nsAddr + "ReferenceParameters");
        if (referenceParams != null)
        {
            // Uses the text of the first child element of ReferenceParameters as the id.
            var refId = referenceParams.Elements().FirstOrDefault()?.Value;
            if (!string.IsNullOrEmpty(refId))
            {
                return refId;
            }
        }

        // Generate a unique ID as fallback
        return Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Parses DateTime from string
    /// </summary>
    private DateTime? ParseDateTime(string? dateTimeStr)
    {
        // Null or empty input gives null rather than an exception, so every caller can supply a
        // fallback.
        if (string.IsNullOrEmpty(dateTimeStr))
            return null;

        // Values without an offset are taken as UTC, and values with an offset are converted to
        // UTC: a time carrying +02:00 is moved back two hours. Unparseable text gives null.
        if (DateTime.TryParse(dateTimeStr, System.Globalization.CultureInfo.InvariantCulture, 
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, 
            out var result))
        {
            return result;
        }

        return null;
    }

    /// <summary>
    /// Parses termination time from renew response
    /// </summary>
    private DateTime? ParseTerminationTime(string soapResponse)
    {
        var doc = XDocument.Parse(soapResponse);
        var nsWsn = (XNamespace)"http://docs.oasis-open.org/wsn/b-2";
        
        // Takes the first TerminationTime element anywhere in the reply; if none is found, the
        // result is null.
        var responseElement = doc.Descendants(nsWsn + "TerminationTime").FirstOrDefault();
        var terminationStr = responseElement?.Value;
        
        return ParseDateTime(terminationStr);
    }
}
