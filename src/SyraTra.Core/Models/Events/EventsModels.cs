namespace SyraTra.Core.Models.Events;

/// <summary>
/// A pull-point subscription on a device
/// </summary>
public class EventSubscription
{
    /// <summary>Subscription id, taken from the subscription address</summary>
    public string SubscriptionId { get; set; } = string.Empty;

    /// <summary>Address of the subscription manager</summary>
    public string Address { get; set; } = string.Empty;

    /// <summary>When the subscription was created</summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>Current time reported by the device</summary>
    public DateTime? CurrentTime { get; set; }

    /// <summary>When the subscription ends</summary>
    public DateTime? TerminationTime { get; set; }

    /// <summary>Whether the subscription is active</summary>
    public bool IsActive { get; set; }
}

/// <summary>
/// Topic filter of a subscription
/// </summary>
public class TopicFilter
{
    /// <summary>Topic expression (ConcreteSet dialect)</summary>
    public string TopicExpression { get; set; } = string.Empty;
}

/// <summary>
/// Result of a PullMessages call
/// </summary>
public class PullMessagesResponse
{
    /// <summary>Notifications received</summary>
    public List<EventNotification> Notifications { get; set; } = new();

    /// <summary>Current time of the device</summary>
    public DateTime CurrentTime { get; set; }

    /// <summary>When the subscription ends</summary>
    public DateTime? TerminationTime { get; set; }
}

/// <summary>
/// One event notification
/// </summary>
public class EventNotification
{
    /// <summary>Topic</summary>
    public string Topic { get; set; } = string.Empty;

    /// <summary>Raw notification message</summary>
    public string RawMessage { get; set; } = string.Empty;

    /// <summary>Key items joined by '.'</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>Time of the event</summary>
    public DateTime UtcTime { get; set; }

    /// <summary>Kind of event, from the topic</summary>
    public EventType Type { get; set; }

    /// <summary>Source (prefixed "Source.") and data items</summary>
    public Dictionary<string, string> Data { get; set; } = new();
}

/// <summary>
/// Kinds of event
/// </summary>
public enum EventType
{
    /// <summary>Not recognised</summary>
    Unknown,
    /// <summary>Motion detection</summary>
    MotionDetection,
    /// <summary>Tamper detection</summary>
    TamperDetection,
    /// <summary>Audio detection</summary>
    AudioDetection,
    /// <summary>Line crossing</summary>
    LineDetection,
    /// <summary>Field intrusion</summary>
    FieldDetection,
    /// <summary>Digital input</summary>
    DigitalInput,
    /// <summary>Relay output</summary>
    RelayOutput,
    /// <summary>Recording job state</summary>
    RecordingJobState,
    /// <summary>Storage failure</summary>
    StorageFailure,
    /// <summary>PTZ preset reached</summary>
    PTZPresetReached,
    /// <summary>Firmware upgrade</summary>
    FirmwareUpgrade,
    /// <summary>System reboot</summary>
    SystemReboot
}
