using SyraTra.Core.Models.Events;

namespace SyraTra.Core.Events;

/// <summary>
/// ONVIF events service (WS-BaseNotification pull points)
/// </summary>
public interface IEventsService
{
    /// <summary>Gets the event service capabilities</summary>
    Task<EventServiceCapabilities> GetEventPropertiesAsync();

    /// <summary>Creates a pull-point subscription</summary>
    Task<EventSubscription> CreatePullPointSubscriptionAsync(TopicFilter? filter = null, TimeSpan? initialTerminationTime = null, Dictionary<string, string>? subscriptionPolicy = null);

    /// <summary>Pulls the notifications of a subscription, waiting up to the timeout</summary>
    Task<PullMessagesResponse> PullMessagesAsync(string subscriptionId, TimeSpan timeout, int messageLimit = 100);

    /// <summary>Moves the termination time of a subscription</summary>
    Task<EventSubscription> RenewAsync(string subscriptionId, TimeSpan terminationTime);

    /// <summary>Ends a subscription</summary>
    Task UnsubscribeAsync(string subscriptionId);

    /// <summary>Lists the subscriptions this service holds</summary>
    Task<List<EventSubscription>> GetSubscriptionsAsync();

    /// <summary>Asks the device to send the current state of its properties</summary>
    Task SetSynchronizationPointAsync(string subscriptionId);

    /// <summary>Subscribes and hands each notification to a callback until stopped</summary>
    Task<string> StartEventMonitoringAsync(Action<EventNotification> onEventReceived, TopicFilter? filter = null, CancellationToken cancellationToken = default);

    /// <summary>Stops monitoring and ends the subscription</summary>
    Task StopEventMonitoringAsync(string subscriptionId);

    /// <summary>Gets the topics the device raises</summary>
    Task<List<string>> GetEventTopicsAsync();
}
