// Stand-in for an ONVIF camera (see README): recordings, recording jobs, exports, replay and search over them.
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace StandIn;

public sealed partial class OnvifDevice
{
    /// <summary>
    /// Nothing is actually recorded or stored. Recordings, jobs, exports and searches exist only as
    /// entries in dictionaries guarded by _state. Every recording claims one video track, VIDEO001,
    /// with data from its creation until now, whether or not any of its jobs was ever Active.
    /// </summary>
    private static readonly XNamespace Trc = "http://www.onvif.org/ver10/recording/wsdl";
    private static readonly XNamespace Trp = "http://www.onvif.org/ver10/replay/wsdl";
    private static readonly XNamespace Tse = "http://www.onvif.org/ver10/search/wsdl";
    private static readonly string[] SourceFields = { "SourceId", "Name", "Location", "Description", "Address" };

    private sealed class RecordingItem
    {
        public required string Token { get; init; }
        public DateTime Created { get; } = DateTime.UtcNow;
        public Dictionary<string, string> Source { get; set; } = new();
        public string Content { get; set; } = string.Empty;
        public string? MaximumRetentionTime { get; set; }
    }

    private sealed class RecordingJobItem
    {
        public required string Token { get; init; }
        public required string RecordingToken { get; set; }
        public required string Mode { get; set; }
        public int Priority { get; set; }
    }

    private sealed record Export(DateTime Started, double Seconds);

    private sealed record Search(DateTime Created, List<XElement> Results);

    private readonly Dictionary<string, RecordingItem> _recordings = new();
    private readonly Dictionary<string, RecordingJobItem> _jobs = new();
    private readonly Dictionary<string, Export> _exports = new();
    private readonly Dictionary<string, Search> _searches = new();
    private int _recordingCount, _jobCount, _exportCount, _searchCount;
    private string _replaySessionTimeout = "PT60S";

    /// <summary>Media exported per second of wall time</summary>
    private const double ExportSecondsPerSecond = 3600;

    private void RegisterRecording()
    {
        On(Trc + "GetServiceCapabilities", _ => new XElement(Trc + "GetServiceCapabilitiesResponse",
            new XElement(Trc + "Capabilities",
                new XAttribute("DynamicRecordings", "true"), new XAttribute("DynamicTracks", "false"), new XAttribute("Encoding", "H264"),
                new XAttribute("MaxRecordings", 10), new XAttribute("MaxTotalRate", 65536), new XAttribute("MaxRate", 8192))));

        On(Trc + "CreateRecording", request =>
        {
            lock (_state)
            {
                if (_recordings.Count >= 10)
                {
                    throw new DeviceFault("MaxRecordings reached");
                }
                var recording = new RecordingItem { Token = $"rec_{++_recordingCount}" };
                Configure(recording, request);
                _recordings[recording.Token] = recording;
                return new XElement(Trc + "CreateRecordingResponse", new XElement(Trc + "RecordingToken", recording.Token));
            }
        });
        On(Trc + "SetRecordingConfiguration", request =>
        {
            lock (_state)
            {
                Configure(RequiredRecording(request.Required("RecordingToken")), request);
            }
            return new XElement(Trc + "SetRecordingConfigurationResponse");
        });
        On(Trc + "GetRecordings", _ =>
        {
            lock (_state)
            {
                return new XElement(Trc + "GetRecordingsResponse", _recordings.Values.Select(RecordingElement));
            }
        });
        On(Trc + "GetRecording", request =>
        {
            lock (_state)
            {
                return new XElement(Trc + "GetRecordingResponse", RecordingElement(RequiredRecording(request.Required("RecordingToken"))));
            }
        });
        On(Trc + "DeleteRecording", request =>
        {
            lock (_state)
            {
                var recording = RequiredRecording(request.Required("RecordingToken"));
                if (_jobs.Values.Any(job => job.RecordingToken == recording.Token))
                {
                    throw new DeviceFault($"Recording {recording.Token} has recording jobs");
                }
                _recordings.Remove(recording.Token);
            }
            return new XElement(Trc + "DeleteRecordingResponse");
        });

        On(Trc + "CreateRecordingJob", request =>
        {
            lock (_state)
            {
                var job = new RecordingJobItem { Token = $"job_{++_jobCount}", RecordingToken = string.Empty, Mode = "Idle" };
                Configure(job, request);
                _jobs[job.Token] = job;
                return new XElement(Trc + "CreateRecordingJobResponse", new XElement(Trc + "JobToken", job.Token), JobConfigurationElement(job));
            }
        });
        On(Trc + "SetRecordingJobConfiguration", request =>
        {
            lock (_state)
            {
                var job = RequiredJob(request.Required("JobToken"));
                Configure(job, request);
                return new XElement(Trc + "SetRecordingJobConfigurationResponse", JobConfigurationElement(job));
            }
        });
        On(Trc + "GetRecordingJobs", _ =>
        {
            lock (_state)
            {
                return new XElement(Trc + "GetRecordingJobsResponse", _jobs.Values.Select(JobElement));
            }
        });
        On(Trc + "GetRecordingJob", request =>
        {
            lock (_state)
            {
                return new XElement(Trc + "GetRecordingJobResponse", JobElement(RequiredJob(request.Required("JobToken"))));
            }
        });
        On(Trc + "DeleteRecordingJob", request =>
        {
            lock (_state)
            {
                _jobs.Remove(RequiredJob(request.Required("JobToken")).Token);
            }
            return new XElement(Trc + "DeleteRecordingJobResponse");
        });
        On(Trc + "SetRecordingJobMode", request =>
        {
            lock (_state)
            {
                var job = RequiredJob(request.Required("JobToken"));
                SetMode(job, request.Required("Mode"));
            }
            return new XElement(Trc + "SetRecordingJobModeResponse");
        });
        On(Trc + "GetRecordingJobState", request =>
        {
            lock (_state)
            {
                var job = RequiredJob(request.Required("JobToken"));
                // This state always lists an empty Sources element, while ONVIF defines per-source
                // track states there. A Scheduled job is reported as Idle.
                return new XElement(Trc + "GetRecordingJobStateResponse", new XElement(Trc + "State",
                    new XElement(Tt + "RecordingToken", job.RecordingToken),
                    new XElement(Tt + "State", job.Mode == "Active" ? "Active" : "Idle"),
                    new XElement(Tt + "Sources")));
            }
        });

        On(Trc + "ExportRecordedData", request =>
        {
            var start = XmlConvert.ToDateTime(request.Required("StartTime"), XmlDateTimeSerializationMode.Utc);
            var end = XmlConvert.ToDateTime(request.Required("EndTime"), XmlDateTimeSerializationMode.Utc);
            if (end <= start)
            {
                throw new DeviceFault("EndTime is not after StartTime");
            }
            lock (_state)
            {
                var recording = RequiredRecording(request.Required("RecordingToken"));
                var token = $"export_{++_exportCount}";
                _exports[token] = new Export(DateTime.UtcNow, (end - start).TotalSeconds);
                return new XElement(Trc + "ExportRecordedDataResponse",
                    new XElement(Trc + "OperationToken", token),
                    new XElement(Trc + "FileNames", $"{recording.Token}_{start:yyyyMMddHHmmss}.mp4"));
            }
        });
        On(Trc + "GetExportRecordedDataState", request =>
        {
            lock (_state)
            {
                return new XElement(Trc + "GetExportRecordedDataStateResponse", new XElement(Trc + "Progress", Progress(request)));
            }
        });
        On(Trc + "StopExportRecordedData", request =>
        {
            lock (_state)
            {
                var progress = Progress(request);
                _exports.Remove(request.Required("OperationToken"));
                return new XElement(Trc + "StopExportRecordedDataResponse", new XElement(Trc + "Progress", progress));
            }
        });
    }

    private string Progress(SoapRequest request)
    {
        if (!_exports.TryGetValue(request.Required("OperationToken"), out var export))
        {
            throw new DeviceFault($"No export operation {request.Text("OperationToken")}");
        }
        var exported = (DateTime.UtcNow - export.Started).TotalSeconds * ExportSecondsPerSecond;
        return XmlConvert.ToString(Math.Round(Math.Min(1, exported / export.Seconds), 3));
    }

    private RecordingItem RequiredRecording(string token) =>
        _recordings.GetValueOrDefault(token) ?? throw new DeviceFault($"No recording {token}");

    private RecordingJobItem RequiredJob(string token) =>
        _jobs.GetValueOrDefault(token) ?? throw new DeviceFault($"No recording job {token}");

    private static void Configure(RecordingItem recording, SoapRequest request)
    {
        var configuration = request.Operation.Element(Trc + "RecordingConfiguration") ?? throw new DeviceFault("RecordingConfiguration is missing");
        var source = configuration.Element(Tt + "Source");
        recording.Source = SourceFields.ToDictionary(field => field, field => source?.Element(Tt + field)?.Value ?? string.Empty);
        recording.Content = configuration.Element(Tt + "Content")?.Value ?? throw new DeviceFault("Content is missing");
        recording.MaximumRetentionTime = configuration.Element(Tt + "MaximumRetentionTime")?.Value;
    }

    private void Configure(RecordingJobItem job, SoapRequest request)
    {
        var configuration = request.Operation.Element(Trc + "JobConfiguration") ?? throw new DeviceFault("JobConfiguration is missing");
        string Required(string name) => configuration.Element(Tt + name)?.Value.Trim() ?? throw new DeviceFault($"{name} is missing");
        job.RecordingToken = RequiredRecording(Required("RecordingToken")).Token;
        job.Priority = int.Parse(configuration.Element(Tt + "Priority")?.Value ?? "0");
        SetMode(job, Required("Mode"));
    }

    private void SetMode(RecordingJobItem job, string mode)
    {
        if (mode is not ("Active" or "Idle" or "Scheduled"))
        {
            throw new DeviceFault($"Unknown recording job mode {mode}");
        }
        if (job.Mode != mode)
        {
            job.Mode = mode;
            Raise("tns1:RecordingConfig/JobState", "Changed", new[] { ("RecordingJobToken", job.Token) },
                new[] { ("State", mode == "Active" ? "Active" : "Idle") }, job.RecordingToken);
        }
    }

    private static XElement RecordingElement(RecordingItem recording) =>
        new(Trc + "RecordingItem",
            new XElement(Tt + "RecordingToken", recording.Token),
            new XElement(Tt + "Configuration",
                new XElement(Tt + "Source", SourceFields.Select(field => new XElement(Tt + field, recording.Source.GetValueOrDefault(field, string.Empty)))),
                new XElement(Tt + "Content", recording.Content),
                recording.MaximumRetentionTime != null ? new XElement(Tt + "MaximumRetentionTime", recording.MaximumRetentionTime) : null),
            new XElement(Tt + "Tracks", new XElement(Tt + "Track",
                new XElement(Tt + "TrackToken", "VIDEO001"),
                new XElement(Tt + "Configuration", new XElement(Tt + "TrackType", "Video"), new XElement(Tt + "Description", "Video track")))));

    /// <summary>Each recording holds one video track, recorded from its creation until now</summary>
    private static object[] TrackContent(RecordingItem recording) =>
        new object[]
        {
            new XElement(Tt + "TrackToken", "VIDEO001"),
            new XElement(Tt + "TrackType", "Video"),
            new XElement(Tt + "Description", "Video track"),
            new XElement(Tt + "DataFrom", Time(recording.Created)),
            new XElement(Tt + "DataTo", Time(DateTime.UtcNow))
        };

    private static XElement JobConfigurationElement(RecordingJobItem job) =>
        new(Trc + "JobConfiguration",
            new XElement(Tt + "RecordingToken", job.RecordingToken),
            new XElement(Tt + "Mode", job.Mode),
            new XElement(Tt + "Priority", job.Priority));

    private static XElement JobElement(RecordingJobItem job)
    {
        var configuration = JobConfigurationElement(job);
        configuration.Name = Tt + "JobConfiguration";
        return new XElement(Trc + "JobItem", new XElement(Tt + "JobToken", job.Token), configuration);
    }

    private void RegisterReplay()
    {
        On(Trp + "GetServiceCapabilities", _ => new XElement(Trp + "GetServiceCapabilitiesResponse",
            new XElement(Trp + "Capabilities",
                new XAttribute("ReversePlayback", "false"), new XAttribute("SessionTimeoutRange", "1 3600"),
                new XAttribute("RTP_RTSP_TCP", "true"), new XAttribute("RTSPTimeoutRange", "1 60"))));
        On(Trp + "GetReplayUri", request =>
        {
            var stream = request.Required("Stream");
            var protocol = request.Required("Protocol");
            lock (_state)
            {
                var recording = RequiredRecording(request.Required("RecordingToken"));
                var scheme = protocol == "HTTP" ? "http" : "rtsp";
                return new XElement(Trp + "GetReplayUriResponse",
                    new XElement(Trp + "Uri",
                        new XAttribute("Timeout", _replaySessionTimeout),
                        $"{scheme}://127.0.0.1:{Port}/replay/{recording.Token}?stream={stream}&transport={protocol}"));
            }
        });
        On(Trp + "GetReplayConfiguration", _ =>
        {
            lock (_state)
            {
                return new XElement(Trp + "GetReplayConfigurationResponse", new XElement(Trp + "Configuration", new XElement(Tt + "SessionTimeout", _replaySessionTimeout)));
            }
        });
        On(Trp + "SetReplayConfiguration", request =>
        {
            var timeout = request.Required("SessionTimeout");
            var seconds = XmlConvert.ToTimeSpan(timeout).TotalSeconds;
            if (seconds is <= 0 or > 3600)
            {
                throw new DeviceFault("SessionTimeout outside SessionTimeoutRange");
            }
            lock (_state)
            {
                _replaySessionTimeout = timeout;
            }
            return new XElement(Trp + "SetReplayConfigurationResponse");
        });
    }

    private void RegisterSearch()
    {
        On(Tse + "FindRecordings", request =>
        {
            lock (_state)
            {
                return StartSearch(request, InScope(request).Select(RecordingInformation));
            }
        });
        On(Tse + "FindEvents", request =>
        {
            var (start, end) = TimeRange(request);
            var filter = request.Operation.Descendants(Tt + "TopicExpression").Select(e => e.Value.Trim()).ToArray();
            lock (_state)
            {
                var recordings = InScope(request).Select(r => r.Token).ToHashSet();
                var scoped = HasScope(request);
                var events = _eventLog
                    .Where(e => e.Time >= start && e.Time <= end && Matches(filter, e.Topic) && (!scoped || recordings.Contains(e.RecordingToken)))
                    .Select(e => new XElement(Tse + "Event",
                        new XElement(Tt + "RecordingToken", e.RecordingToken),
                        new XElement(Tt + "TrackToken", e.RecordingToken.Length > 0 ? "VIDEO001" : string.Empty),
                        new XElement(Tt + "Time", Time(e.Time)),
                        new XElement(Tt + "Event", new XElement(Tt + "Topic", e.Topic), SimpleItems(e.Source.Concat(e.Data).ToArray())),
                        new XElement(Tt + "StartStateEvent", "false")));
                return StartSearch(request, events);
            }
        });
        foreach (var find in new[] { "FindPTZPosition", "FindMetadata" })
        {
            // The device keeps no PTZ or metadata track, so these searches complete with no results
            On(Tse + find, request =>
            {
                TimeRange(request);
                lock (_state)
                {
                    InScope(request);
                    return StartSearch(request, Enumerable.Empty<XElement>());
                }
            });
        }
        On(Tse + "GetRecordingSearchResults", request => SearchResults(request, "GetRecordingSearchResultsResponse"));
        On(Tse + "GetEventSearchResults", request => SearchResults(request, "GetEventSearchResultsResponse"));
        On(Tse + "GetSearchState", request =>
        {
            lock (_state)
            {
                RequiredSearch(request);
                return new XElement(Tse + "GetSearchStateResponse", new XElement(Tse + "State", "Completed"));
            }
        });
        On(Tse + "EndSearch", request =>
        {
            lock (_state)
            {
                _searches.Remove(request.Required("SearchToken"), out var search);
                return search == null
                    ? throw new DeviceFault($"No search {request.Text("SearchToken")}")
                    : new XElement(Tse + "EndSearchResponse", new XElement(Tse + "Endpoint", Time(DateTime.UtcNow)));
            }
        });
        On(Tse + "GetRecordingInformation", request =>
        {
            lock (_state)
            {
                return new XElement(Tse + "GetRecordingInformationResponse", RecordingInformation(RequiredRecording(request.Required("RecordingToken"))));
            }
        });
        On(Tse + "GetMediaAttributes", request =>
        {
            var time = XmlConvert.ToDateTime(request.Required("Time"), XmlDateTimeSerializationMode.Utc);
            lock (_state)
            {
                // Since no media exists, every listed recording reports the encoder settings of
                // the first media profile as its video attributes.
                var encoder = _profiles[0].Encoder;
                return new XElement(Tse + "GetMediaAttributesResponse", request.Operation.Elements(Tse + "RecordingTokens")
                    .Select(token => RequiredRecording(token.Value.Trim()))
                    .Where(recording => recording.Created <= time)
                    .Select(recording => new XElement(Tse + "MediaAttributes",
                        new XElement(Tt + "RecordingToken", recording.Token),
                        new XElement(Tt + "TrackToken", "VIDEO001"),
                        new XElement(Tt + "TrackType", "Video"),
                        new XElement(Tt + "VideoAttributes",
                            new XElement(Tt + "Bitrate", encoder.Bitrate), new XElement(Tt + "Width", encoder.Width), new XElement(Tt + "Height", encoder.Height),
                            new XElement(Tt + "Framerate", encoder.FrameRate), new XElement(Tt + "Encoding", encoder.Encoding)))));
            }
        });
    }

    private static bool HasScope(SoapRequest request) =>
        request.Operation.Descendants(Tt + "RecordingToken").Any() || request.Operation.Descendants(Tt + "SourceToken").Any();

    /// <summary>The recordings a search scope names (by recording token or source id); all of them when it names none</summary>
    private IEnumerable<RecordingItem> InScope(SoapRequest request)
    {
        var recordings = request.Operation.Descendants(Tt + "RecordingToken").Select(e => e.Value.Trim()).ToHashSet();
        var sources = request.Operation.Descendants(Tt + "SourceToken").Select(e => e.Value.Trim()).ToHashSet();
        if (recordings.Concat(sources).Any(token => !_recordings.ContainsKey(token) && !_recordings.Values.Any(r => r.Source["SourceId"] == token)))
        {
            throw new DeviceFault("The search scope names an unknown recording or source");
        }
        return _recordings.Values
            .Where(r => (recordings.Count == 0 && sources.Count == 0) || recordings.Contains(r.Token) || sources.Contains(r.Source["SourceId"]))
            .ToList();
    }

    private static (DateTime Start, DateTime End) TimeRange(SoapRequest request)
    {
        var start = XmlConvert.ToDateTime(request.Required("StartPoint"), XmlDateTimeSerializationMode.Utc);
        var end = request.Text("EndPoint") is { } endPoint ? XmlConvert.ToDateTime(endPoint, XmlDateTimeSerializationMode.Utc) : DateTime.MaxValue;
        return (start, end);
    }

    /// <summary>
    /// A real ONVIF search runs asynchronously; here every result is gathered when the search
    /// starts, capped by MaxMatches (100 when absent). The result calls only hand these out in
    /// batches, and GetSearchState answers Completed at any point.
    /// </summary>
    private XElement StartSearch(SoapRequest request, IEnumerable<XElement> results)
    {
        var token = $"search_{++_searchCount}";
        _searches[token] = new Search(DateTime.UtcNow, results.Take(int.Parse(request.Text("MaxMatches") ?? "100")).ToList());
        return new XElement(request.Operation.Name.Namespace + (request.Operation.Name.LocalName + "Response"), new XElement(Tse + "SearchToken", token));
    }

    private Search RequiredSearch(SoapRequest request) =>
        _searches.GetValueOrDefault(request.Required("SearchToken")) ?? throw new DeviceFault($"No search {request.Text("SearchToken")}");

    private XElement SearchResults(SoapRequest request, string response)
    {
        lock (_state)
        {
            var search = RequiredSearch(request);
            var results = search.Results.Take(int.Parse(request.Text("MaxResults") ?? "100")).ToList();
            search.Results.RemoveRange(0, results.Count);
            return new XElement(Tse + response,
                new XElement(Tse + "ResultList",
                    new XElement(Tt + "SearchState", search.Results.Count == 0 ? "Completed" : "Searching"),
                    results));
        }
    }

    private static XElement RecordingInformation(RecordingItem recording) =>
        new(Tse + "RecordingInformation",
            new XElement(Tt + "RecordingToken", recording.Token),
            new XElement(Tt + "EarliestRecording", Time(recording.Created)),
            new XElement(Tt + "LatestRecording", Time(DateTime.UtcNow)),
            new XElement(Tt + "Content", recording.Content),
            new XElement(Tt + "RecordingStatus", SourceFields.Select(field => new XElement(Tt + field, recording.Source[field]))),
            new XElement(Tt + "Track", TrackContent(recording)));
}
