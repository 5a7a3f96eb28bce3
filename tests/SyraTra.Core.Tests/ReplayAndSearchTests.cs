using SyraTra.Core.Models.Recording;
using SyraTra.Core.Recording;

namespace SyraTra.Core.Tests;

public class ReplayAndSearchTests : IClassFixture<StandInCamera>
{
    private readonly StandInCamera _camera;
    private readonly OnvifRecordingService _recording;
    private readonly OnvifSearchService _search;

    public ReplayAndSearchTests(StandInCamera camera)
    {
        _camera = camera;
        _recording = new OnvifRecordingService(camera.Http, camera.Credentials(), camera.Endpoint);
        _search = new OnvifSearchService(camera.Http, camera.Credentials(), camera.Endpoint);
    }

    /// <summary>
    /// Content is "From " plus the source id, which lets search results be traced back to the
    /// source that created them.
    /// </summary>
    private Task<string> CreateRecordingAsync(string sourceId) =>
        _recording.CreateRecordingAsync(new RecordingConfiguration { Source = new RecordingSource { SourceId = sourceId, Name = sourceId }, Content = $"From {sourceId}" });

    [Fact]
    public async Task Replay_uri_follows_the_stream_setup_and_the_configuration_is_kept()
    {
        var replay = new OnvifReplayService(_camera.Http, _camera.Credentials(), _camera.Endpoint);
        var token = await CreateRecordingAsync("vs_1");

        var capabilities = await replay.GetServiceCapabilitiesAsync();
        // Expects RTP over RTSP/TCP support, a session timeout range of 3600 and an RTSP timeout
        // range of 60.
        Assert.Equal((true, 3600f, 60f), (capabilities.RTP_RTSP_TCP, capabilities.SessionTimeoutRange, capabilities.RTSPTimeoutRange));
        var uri = await replay.GetReplayUriAsync(token, new StreamSetup { Stream = StreamType.RTP_Multicast, Transport = new Transport { Protocol = TransportProtocol.TCP } });
        Assert.Equal($"rtsp://127.0.0.1:{_camera.Device.Port}/replay/{token}?stream=RTP_Multicast&transport=TCP", uri.Uri);

        await replay.SetReplayConfigurationAsync(new ReplayConfiguration { SessionTimeout = TimeSpan.FromMinutes(2) });
        // A replay configuration that was set is returned unchanged by the next get.
        Assert.Equal(TimeSpan.FromMinutes(2), (await replay.GetReplayConfigurationAsync()).SessionTimeout);

        // An unknown recording token makes GetReplayUriAsync throw, even with an empty
        // StreamSetup.
        await Assert.ThrowsAsync<Exception>(() => replay.GetReplayUriAsync("unknown", new StreamSetup()));
    }

    [Fact]
    public async Task Recording_search_lists_the_recordings_in_scope_until_ended()
    {
        var front = await CreateRecordingAsync("front");
        var back = await CreateRecordingAsync("back");

        // The collection initializer adds to the scope's existing IncludedRecordings list instead
        // of replacing it.
        var byToken = await _search.FindRecordingsAsync(new SearchScope { IncludedRecordings = { front } });
        var result = Assert.Single(await _search.GetRecordingSearchResultsAsync(byToken));
        Assert.Equal((front, "From front", "VIDEO001"), (result.RecordingToken, result.RecordingInformation.Content, Assert.Single(result.TrackInformation).TrackToken));

        var bySource = await _search.FindRecordingsAsync(new SearchScope { IncludedSources = { new SourceReference { Token = "back" } } });
        // The source reference's Token is matched against the recording's SourceId, so "back"
        // finds only the recording created from that source.
        Assert.Equal(back, Assert.Single(await _search.GetRecordingSearchResultsAsync(bySource)).RecordingToken);

        Assert.Equal(SearchState.Completed, await _search.GetSearchStateAsync(bySource));
        await _search.EndSearchAsync(bySource);
        // After EndSearch the token is forgotten: its state reads Unknown, and the call does not
        // throw.
        Assert.Equal(SearchState.Unknown, await _search.GetSearchStateAsync(bySource));
        // A scope that names an unknown recording makes FindRecordingsAsync throw.
        await Assert.ThrowsAsync<Exception>(() => _search.FindRecordingsAsync(new SearchScope { IncludedRecordings = { "unknown" } }));
    }

    [Fact]
    public async Task Event_search_gives_the_camera_events_within_the_time_range()
    {
        var token = await CreateRecordingAsync("events");
        var job = await _recording.CreateRecordingJobAsync(new RecordingJobConfiguration { RecordingToken = token, Mode = RecordingJobMode.Idle });
        // Switching the job to Active is what produces the JobState event that the search below
        // expects to find for this recording.
        await _recording.SetRecordingJobModeAsync(job, RecordingJobMode.Active);
        var scope = new SearchScope { IncludedRecordings = { token } };

        // The window is one minute either side of now. The topic filter "tns1:RecordingConfig"
        // matches the event whose topic is "tns1:RecordingConfig/JobState", and its State item
        // carries the new mode.
        var now = await _search.FindEventsAsync(DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1), scope, new EventFilter { TopicExpression = { "tns1:RecordingConfig" } });
        var found = Assert.Single(await _search.GetEventSearchResultsAsync(now));
        Assert.Equal((token, "tns1:RecordingConfig/JobState", "Active"), (found.RecordingToken, found.Event.Topic, found.Event.SimpleItems["State"]));

        // A window one to two hours in the future, with no event filter, finds nothing.
        var later = await _search.FindEventsAsync(DateTime.UtcNow.AddHours(1), DateTime.UtcNow.AddHours(2), scope);
        Assert.Empty(await _search.GetEventSearchResultsAsync(later));
    }

    [Fact]
    public async Task Ptz_and_metadata_searches_information_and_media_attributes()
    {
        var token = await CreateRecordingAsync("attributes");
        var scope = new SearchScope { IncludedRecordings = { token } };

        // For the PTZ and metadata searches only the final state is checked, not any results.
        var ptz = await _search.FindPTZPositionAsync(DateTime.UtcNow.AddHours(-1), DateTime.UtcNow, scope, new PTZPositionFilter { MinPanPosition = -1, MaxPanPosition = 1 });
        var metadata = await _search.FindMetadataAsync(DateTime.UtcNow.AddHours(-1), DateTime.UtcNow, scope, new MetadataFilter { MetadataStreamFilter = "boolean(//Object)" });
        Assert.Equal(SearchState.Completed, await _search.GetSearchStateAsync(ptz));
        Assert.Equal(SearchState.Completed, await _search.GetSearchStateAsync(metadata));

        var information = await _search.GetRecordingInformationAsync(token);
        // EarliestRecording and LatestRecording are compared with true, so this information model
        // treats them as flags.
        Assert.Equal(("From attributes", "attributes", true, true), (information.Content, information.RecordingStatus.SourceId, information.EarliestRecording, information.LatestRecording));
        await Assert.ThrowsAsync<Exception>(() => _search.GetRecordingInformationAsync("unknown"));

        // Asks for attributes one second ahead of now for this one recording. It expects a single
        // 1920x1080 H264 video track.
        var attributes = Assert.Single(await _search.GetMediaAttributesAsync(new List<string> { token }, DateTime.UtcNow.AddSeconds(1)));
        Assert.Equal((TrackType.Video, 1920, 1080, "H264"), (attributes.TrackType, attributes.VideoAttributes!.Width, attributes.VideoAttributes.Height, attributes.VideoAttributes.Encoding));
    }
}
