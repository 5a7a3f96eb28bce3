// Stand-in for an ONVIF camera (see README): event properties, pull-point subscriptions and the notifications
// the device raises on its own state changes.
using System.Xml;
using System.Xml.Linq;

namespace StandIn;

public sealed partial class OnvifDevice
{
    private static readonly XNamespace Tev = "http://www.onvif.org/ver10/events/wsdl";
    private static readonly XNamespace Wsnt = "http://docs.oasis-open.org/wsn/b-2";
    private static readonly XNamespace Wsa = "http://www.w3.org/2005/08/addressing";
    private static readonly XNamespace Tns1 = "http://www.onvif.org/ver10/topics";
    private static readonly XNamespace Wstop = "http://docs.oasis-open.org/wsn/t-1";
    private const string ConcreteSet = "http://www.onvif.org/ver10/tev/topicExpression/ConcreteSet";

    private sealed record Notification(string Topic, DateTime Time, string Operation, (string Name, string Value)[] Source, (string Name, string Value)[] Data, string RecordingToken);

    private sealed class Subscription
    {
        public required string Id { get; init; }
        public required string[] Filter { get; init; }
        public DateTime TerminationTime { get; set; }
        public List<Notification> Pending { get; } = new();
    }

    private readonly List<Notification> _eventLog = new();
    private readonly Dictionary<string, Subscription> _subscriptions = new();

    /// <summary>Records a notification and queues it for each live subscription whose filter takes its topic</summary>
    private void Raise(string topic, string operation, (string, string)[] source, (string, string)[] data, string recordingToken = "")
    {
        var notification = new Notification(topic, DateTime.UtcNow, operation, source, data, recordingToken);
        lock (_state)
        {
            _eventLog.Add(notification);
            foreach (var subscription in _subscriptions.Values.Where(s => Matches(s.Filter, topic)))
            {
                subscription.Pending.Add(notification);
            }
        }
    }

    /// <summary>ConcreteSet: alternatives split by '|', each the topic itself or one of its parents</summary>
    private static bool Matches(string[] filter, string topic) =>
        filter.Length == 0 || filter.Any(expression => topic == expression || topic.StartsWith(expression + "/"));

    private void RegisterEvents()
    {
        On(Tev + "GetServiceCapabilities", _ => new XElement(Tev + "GetServiceCapabilitiesResponse",
            new XElement(Tev + "Capabilities",
                new XAttribute("WSPullPointSupport", "true"),
                new XAttribute("WSPausableSubscriptionManagerInterfaceSupport", "false"),
                new XAttribute("MaxNotificationProducers", 1),
                new XAttribute("MaxPullPoints", 10),
                new XAttribute("PersistentNotificationStorage", "false"))));
        On(Tev + "GetEventProperties", _ => new XElement(Tev + "GetEventPropertiesResponse",
            new XElement(Tev + "TopicNamespaceLocation", "http://www.onvif.org/onvif/ver10/topics/topicns.xml"),
            new XElement(Wstop + "TopicSet",
                new XElement(Tns1 + "PTZController", Topic("PresetReached")),
                new XElement(Tns1 + "RecordingConfig", Topic("JobState")),
                new XElement(Tns1 + "VideoSource", Topic("ImagingSettings")))));

        On(Tev + "CreatePullPointSubscription", request =>
        {
            var now = DateTime.UtcNow;
            // Filters here are plain strings: the TopicExpression text is split on '|' and
            // compared by string with topics such as tns1:VideoSource/ImagingSettings. Its Dialect
            // is not checked, and the prefix must be written tns1, whereas a real device resolves
            // the prefix through the request's XML namespaces.
            var subscription = new Subscription
            {
                Id = Guid.NewGuid().ToString("N"),
                Filter = (request.Text("TopicExpression") ?? string.Empty).Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                TerminationTime = TerminationTime(request.Text("InitialTerminationTime"), now) ?? now.AddMinutes(1)
            };
            lock (_state)
            {
                _subscriptions[subscription.Id] = subscription;
            }
            return new XElement(Tev + "CreatePullPointSubscriptionResponse",
                new XElement(Tev + "SubscriptionReference", new XElement(Wsa + "Address", $"{BaseUrl}/onvif/subscription_{subscription.Id}")),
                new XElement(Wsnt + "CurrentTime", Time(now)),
                new XElement(Wsnt + "TerminationTime", Time(subscription.TerminationTime)));
        });

        _operations[Tev + "PullMessages"] = async request =>
        {
            var timeout = XmlConvert.ToTimeSpan(request.Required("Timeout"));
            // ONVIF's PullMessages request requires MessageLimit. This stub also accepts a request
            // without it and then returns at most 100 messages.
            var limit = int.Parse(request.Text("MessageLimit") ?? "100");
            var deadline = DateTime.UtcNow + timeout;
            while (true)
            {
                lock (_state)
                {
                    var subscription = LiveSubscription(request);
                    if (subscription.Pending.Count > 0 || DateTime.UtcNow >= deadline)
                    {
                        var messages = subscription.Pending.Take(limit).ToList();
                        subscription.Pending.RemoveRange(0, messages.Count);
                        return new XElement(Tev + "PullMessagesResponse",
                            new XElement(Wsnt + "CurrentTime", Time(DateTime.UtcNow)),
                            new XElement(Wsnt + "TerminationTime", Time(subscription.TerminationTime)),
                            messages.Select(NotificationElement));
                    }
                }
                await Task.Delay(50);
            }
        };

        On(Wsnt + "Renew", request =>
        {
            lock (_state)
            {
                var subscription = LiveSubscription(request);
                var now = DateTime.UtcNow;
                subscription.TerminationTime = TerminationTime(request.Required("TerminationTime"), now) ?? throw new DeviceFault("TerminationTime is not a time");
                return new XElement(Wsnt + "RenewResponse",
                    new XElement(Wsnt + "TerminationTime", Time(subscription.TerminationTime)),
                    new XElement(Wsnt + "CurrentTime", Time(now)));
            }
        });

        On(Tev + "SetSynchronizationPoint", request =>
        {
            lock (_state)
            {
                var subscription = LiveSubscription(request);
                var now = DateTime.UtcNow;
                var properties = _jobs.Values
                    .Select(job => new Notification("tns1:RecordingConfig/JobState", now, "Initialized",
                        new[] { ("RecordingJobToken", job.Token) }, new[] { ("State", job.Mode) }, job.RecordingToken))
                    .Append(new Notification("tns1:VideoSource/ImagingSettings", now, "Initialized",
                        new[] { ("VideoSourceToken", VideoSourceToken) },
                        _imaging.Select(setting => (setting.Key, XmlConvert.ToString(setting.Value))).ToArray(), string.Empty));
                subscription.Pending.AddRange(properties.Where(p => Matches(subscription.Filter, p.Topic)));
            }
            return new XElement(Tev + "SetSynchronizationPointResponse");
        });

        On(Wsnt + "Unsubscribe", request =>
        {
            lock (_state)
            {
                _subscriptions.Remove(LiveSubscription(request).Id);
            }
            return new XElement(Wsnt + "UnsubscribeResponse");
        });
    }

    /// <summary>The subscription at the request's address; an unknown or expired one is a fault</summary>
    private Subscription LiveSubscription(SoapRequest request)
    {
        if (request.SubscriptionId == null || !_subscriptions.TryGetValue(request.SubscriptionId, out var subscription))
        {
            throw new DeviceFault("Unknown subscription");
        }
        // A real device drops a subscription when its termination time passes. This stub removes
        // an expired one only here, when a request reaches it, and until then Raise keeps queuing
        // notifications to it.
        if (subscription.TerminationTime < DateTime.UtcNow)
        {
            _subscriptions.Remove(subscription.Id);
            throw new DeviceFault("The subscription has expired");
        }
        return subscription;
    }

    /// <summary>An absolute xs:dateTime or a duration from now</summary>
    /// <summary>A topic the device raises, with the description of its messages</summary>
    private static XElement Topic(string name) =>
        new(Tns1 + name, new XAttribute(Wstop + "topic", "true"), new XElement(Tt + "MessageDescription", new XAttribute("IsProperty", "true")));

    private static DateTime? TerminationTime(string? value, DateTime now)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        if (value.StartsWith('P'))
        {
            return now + XmlConvert.ToTimeSpan(value);
        }
        return DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var time) ? time : null;
    }

    private static XElement NotificationElement(Notification notification) =>
        new(Wsnt + "NotificationMessage",
            new XElement(Wsnt + "Topic", new XAttribute("Dialect", ConcreteSet), new XAttribute(XNamespace.Xmlns + "tns1", Tns1), notification.Topic),
            new XElement(Wsnt + "Message",
                new XElement(Tt + "Message",
                    new XAttribute("UtcTime", Time(notification.Time)),
                    new XAttribute("PropertyOperation", notification.Operation),
                    new XElement(Tt + "Source", SimpleItems(notification.Source)),
                    new XElement(Tt + "Data", SimpleItems(notification.Data)))));

    private static IEnumerable<XElement> SimpleItems((string Name, string Value)[] items) =>
        items.Select(item => new XElement(Tt + "SimpleItem", new XAttribute("Name", item.Name), new XAttribute("Value", item.Value)));
}
