/*
 * Exercises the events service: capability and topic queries, pull-point subscriptions fed by real
 * state changes the tests cause through PTZ, recording and imaging calls, synchronization points,
 * renewal, unsubscribing, and callback-based monitoring. Each subscription only sees the
 * notifications its topic filter selects, so the tests raise events and pull from the matching
 * subscription.
 */
using SyraTra.Core.Events;
using SyraTra.Core.Imaging;
using SyraTra.Core.Models.Events;
using SyraTra.Core.Models.Imaging;
using SyraTra.Core.Models.Recording;
using SyraTra.Core.Recording;

namespace SyraTra.Core.Tests;

public class EventsTests : IClassFixture<StandInCamera>
{
    private readonly StandInCamera _camera;
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own events service
    /// while the camera fixture is shared.
    /// </summary>
    private readonly OnvifEventsService _events;

    public EventsTests(StandInCamera camera)
    {
        _camera = camera;
        _events = new OnvifEventsService(camera.Http, camera.Credentials(), camera.Endpoint);
    }

    [Fact]
    public async Task Event_properties_and_topics()
    {
        var capabilities = await _events.GetEventPropertiesAsync();
        var topics = await _events.GetEventTopicsAsync();

        Assert.True(capabilities.WSPullPointSupport);
        Assert.Equal(10, capabilities.MaxPullPoints);
        // Topics come back as slash-separated paths without the tns1 prefix, parents listed before
        // their children.
        Assert.Equal(new[] { "PTZController", "PTZController/PresetReached", "RecordingConfig", "RecordingConfig/JobState", "VideoSource", "VideoSource/ImagingSettings" }, topics);
    }

    [Fact]
    public async Task Pull_point_delivers_the_filtered_state_changes_until_unsubscribed()
    {
        // Two subscriptions with different filters; the PTZController filter also matches its
        // PresetReached child topic.
        var presets = await _events.CreatePullPointSubscriptionAsync(new TopicFilter { TopicExpression = "tns1:PTZController" }, TimeSpan.FromMinutes(1));
        var jobs = await _events.CreatePullPointSubscriptionAsync(new TopicFilter { TopicExpression = "tns1:RecordingConfig/JobState" }, TimeSpan.FromMinutes(1));
        // A one-minute subscription must end between 30 and 90 seconds from now, which leaves room
        // for clock drift.
        Assert.InRange(presets.TerminationTime!.Value, DateTime.UtcNow.AddSeconds(30), DateTime.UtcNow.AddSeconds(90));

        var ptz = _camera.Ptz(null);
        var preset = await ptz.SetPresetAsync("profile_1", "Gate");
        await ptz.GotoPresetAsync("profile_1", preset);
        var recording = new OnvifRecordingService(_camera.Http, _camera.Credentials(), _camera.Endpoint);
        // The job starts Idle so that the switch to Active below is the state change that raises
        // the JobState event.
        var job = await recording.CreateRecordingJobAsync(new RecordingJobConfiguration { RecordingToken = await recording.CreateRecordingAsync(new RecordingConfiguration()), Mode = RecordingJobMode.Idle });
        await recording.SetRecordingJobModeAsync(job, RecordingJobMode.Active);

        // Setting and then going to the preset yields exactly one notification on the preset
        // subscription, the PresetReached event.
        var reached = Assert.Single((await _events.PullMessagesAsync(presets.SubscriptionId, TimeSpan.FromSeconds(5))).Notifications);
        Assert.Equal(("tns1:PTZController/PresetReached", EventType.PTZPresetReached), (reached.Topic, reached.Type));
        // Data keys for the event source carry a Source. prefix, which keeps them apart from the
        // event's own data fields.
        Assert.Equal((preset, "Gate", "profile_1"), (reached.Data["PresetToken"], reached.Data["PresetName"], reached.Data["Source.ProfileToken"]));

        var changed = Assert.Single((await _events.PullMessagesAsync(jobs.SubscriptionId, TimeSpan.FromSeconds(5))).Notifications);
        Assert.Equal((EventType.RecordingJobState, "Active", job), (changed.Type, changed.Data["State"], changed.Data["Source.RecordingJobToken"]));

        await _events.SetSynchronizationPointAsync(jobs.SubscriptionId);
        // After a synchronization point the camera resends the current job state marked
        // Initialized rather than Changed.
        var state = Assert.Single((await _events.PullMessagesAsync(jobs.SubscriptionId, TimeSpan.FromSeconds(5))).Notifications);
        Assert.Contains("PropertyOperation=\"Initialized\"", state.RawMessage);
        // The preset subscription was already drained, so a short pull comes back empty instead of
        // failing.
        Assert.Empty((await _events.PullMessagesAsync(presets.SubscriptionId, TimeSpan.FromMilliseconds(200))).Notifications);

        var renewed = await _events.RenewAsync(presets.SubscriptionId, TimeSpan.FromMinutes(10));
        // Renewing with ten minutes moves the end time to about ten minutes from now, checked
        // within a minute either way.
        Assert.InRange(renewed.TerminationTime!.Value, DateTime.UtcNow.AddMinutes(9), DateTime.UtcNow.AddMinutes(11));

        await _events.UnsubscribeAsync(presets.SubscriptionId);
        // Pulling on an id that was unsubscribed throws the same InvalidOperationException as
        // pulling on an id that never existed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _events.PullMessagesAsync(presets.SubscriptionId, TimeSpan.FromSeconds(1)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _events.PullMessagesAsync("unknown", TimeSpan.FromSeconds(1)));
        // Only the job subscription remains listed after the preset subscription is removed.
        Assert.Equal(jobs.SubscriptionId, Assert.Single(await _events.GetSubscriptionsAsync()).SubscriptionId);
    }

    [Fact]
    public async Task Monitoring_hands_a_raised_notification_to_the_callback_until_stopped()
    {
        // Uses its own service instance, whose subscription list is checked to be empty once
        // monitoring stops.
        var events = new OnvifEventsService(_camera.Http, _camera.Credentials(), _camera.Endpoint);
        var received = new TaskCompletionSource<EventNotification>();

        // TrySetResult lets later notifications pass without throwing, since a
        // TaskCompletionSource can only be completed once.
        var subscription = await events.StartEventMonitoringAsync(n => received.TrySetResult(n), new TopicFilter { TopicExpression = "tns1:VideoSource/ImagingSettings" });
        await new OnvifImagingService(_camera.Http, _camera.Credentials(), _camera.Endpoint).SetImagingSettingsAsync("vs_1", new ImagingSettings { Brightness = 60 });

        // The imaging change must reach the callback within ten seconds, or the wait times out and
        // the test fails.
        var notification = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("60", "vs_1"), (notification.Data["Brightness"], notification.Data["Source.VideoSourceToken"]));

        await events.StopEventMonitoringAsync(subscription);
        Assert.Empty(await events.GetSubscriptionsAsync());
    }
}
