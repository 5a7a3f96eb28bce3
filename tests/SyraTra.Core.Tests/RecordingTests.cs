using System.Globalization;
using SyraTra.Core.Authentication;
using SyraTra.Core.Models.Recording;
using SyraTra.Core.Recording;

namespace SyraTra.Core.Tests;

public class RecordingTests : IClassFixture<StandInCamera>
{
    private readonly StandInCamera _camera;
    private readonly OnvifRecordingService _recording;

    public RecordingTests(StandInCamera camera)
    {
        _camera = camera;
        // xUnit creates a new test class instance for each test, so every test gets a fresh client
        // that talks to the same shared camera.
        _recording = new OnvifRecordingService(camera.Http, camera.Credentials(), camera.Endpoint);
    }

    /// <summary>
    /// Only Content and the source id vary between callers. The seven-day retention and the "Gate"
    /// location are read back and asserted in the first test.
    /// </summary>
    private static RecordingConfiguration Configuration(string content, string sourceId = "vs_1") => new()
    {
        Source = new RecordingSource { SourceId = sourceId, Name = "Front door", Location = "Gate", Description = "Camera 1", Address = "rtsp://camera/1" },
        Content = content,
        MaximumRetentionTime = TimeSpan.FromDays(7)
    };

    [Fact]
    public async Task Recordings_are_created_read_configured_and_deleted()
    {
        // The test needs the camera to report dynamic recordings before it creates and deletes
        // one.
        Assert.True((await _recording.GetServiceCapabilitiesAsync()).DynamicRecordings);

        var token = await _recording.CreateRecordingAsync(Configuration("Front door camera"));
        Assert.Contains(await _recording.GetRecordingsAsync(), r => r.RecordingToken == token);
        var recording = await _recording.GetRecordingAsync(token);
        Assert.Equal(("Front door camera", "Gate", TimeSpan.FromDays(7)),
            (recording.Configuration.Content, recording.Configuration.Source!.Location, recording.Configuration.MaximumRetentionTime));
        // A newly created recording comes back with exactly one video track, VIDEO001. The export
        // test asks for the same track token.
        var track = Assert.Single(recording.Tracks);
        Assert.Equal(("VIDEO001", TrackType.Video, "Video track"), (track.TrackToken, track.TrackType, track.Description));

        await _recording.SetRecordingConfigurationAsync(token, Configuration("Back door camera"));
        Assert.Equal("Back door camera", (await _recording.GetRecordingAsync(token)).Configuration.Content);

        await _recording.DeleteRecordingAsync(token);
        Assert.DoesNotContain(await _recording.GetRecordingsAsync(), r => r.RecordingToken == token);
        // xUnit's ThrowsAsync matches the exact type Exception, not a subclass. Deleting a token
        // that is already gone must therefore raise a plain Exception.
        await Assert.ThrowsAsync<Exception>(() => _recording.DeleteRecordingAsync(token));
    }

    [Fact]
    public async Task Recording_jobs_are_created_reconfigured_switched_and_deleted()
    {
        var recordingToken = await _recording.CreateRecordingAsync(Configuration("Jobs"));
        // The job starts Idle with priority 1. The next call replaces the whole configuration so
        // that the priority change to 5 can be read back.
        var job = await _recording.CreateRecordingJobAsync(new RecordingJobConfiguration { RecordingToken = recordingToken, Mode = RecordingJobMode.Idle, Priority = 1 });

        Assert.Contains(await _recording.GetRecordingJobsAsync(), j => j.JobToken == job);
        await _recording.SetRecordingJobConfigurationAsync(job, new RecordingJobConfiguration { RecordingToken = recordingToken, Mode = RecordingJobMode.Idle, Priority = 5 });
        var configuration = (await _recording.GetRecordingJobAsync(job)).JobConfiguration;
        Assert.Equal((recordingToken, RecordingJobMode.Idle, 5), (configuration.RecordingToken, configuration.Mode, configuration.Priority));
        // The job state is reported as a string, not as the RecordingJobMode enum.
        Assert.Equal("Idle", (await _recording.GetRecordingJobStateAsync(job)).State);

        await _recording.SetRecordingJobModeAsync(job, RecordingJobMode.Active);
        Assert.Equal("Active", (await _recording.GetRecordingJobStateAsync(job)).State);

        await _recording.DeleteRecordingJobAsync(job);
        Assert.DoesNotContain(await _recording.GetRecordingJobsAsync(), j => j.JobToken == job);
        // A job that names an unknown recording token is refused.
        await Assert.ThrowsAsync<Exception>(() => _recording.CreateRecordingJobAsync(new RecordingJobConfiguration { RecordingToken = "unknown" }));
    }

    [Fact]
    public async Task Export_reports_its_progress_and_can_be_stopped()
    {
        var recordingToken = await _recording.CreateRecordingAsync(Configuration("Export"));
        var end = DateTime.UtcNow;

        // Asks for the last 100 hours up to now on the VIDEO001 track. The returned operation
        // token is used by the state and stop calls.
        var operation = await _recording.ExportRecordingAsync(recordingToken, end.AddHours(-100), end, new List<string> { "VIDEO001" });
        // Progress comes back as a string. Parsing it with the invariant culture keeps the '.'
        // decimal separator working on any machine locale.
        var first = double.Parse(await _recording.GetExportRecordingStateAsync(operation), CultureInfo.InvariantCulture);
        await Task.Delay(500);
        var second = double.Parse(await _recording.GetExportRecordingStateAsync(operation), CultureInfo.InvariantCulture);
        // The upper bound second - 0.001 requires progress to strictly advance during the 500 ms
        // wait. For example, 0.2 then 0.25 passes, but 0.2 twice fails.
        Assert.InRange(first, 0, second - 0.001);
        Assert.InRange(second, 0, 1);

        await _recording.StopExportRecordingAsync(operation);
        // Once stopped, the operation token is unknown to the camera, so reading its state fails.
        await Assert.ThrowsAsync<Exception>(() => _recording.GetExportRecordingStateAsync(operation));
    }

    [Fact]
    public async Task Soap11_requests_work_the_same()
    {
        // A second client on the same camera uses SimplifiedAxisAuthenticator, and SOAP 1.1 is
        // switched on before its first call.
        var recording = new OnvifRecordingService(_camera.Http, _camera.Credentials(), _camera.Endpoint, authenticator: new SimplifiedAxisAuthenticator());
        recording.UseSoap11(true);

        var token = await recording.CreateRecordingAsync(Configuration("SOAP 1.1"));

        Assert.Equal("SOAP 1.1", (await recording.GetRecordingAsync(token)).Configuration.Content);
    }
}
