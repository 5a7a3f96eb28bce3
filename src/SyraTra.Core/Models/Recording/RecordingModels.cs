/*
 * Plain data holders for recording search, tracks, jobs and replay, with no behaviour of their
 * own. They nest by composition: a Recording owns a RecordingConfiguration and a list of Track, a
 * FindRecordingResult owns a RecordingInformation and a list of TrackInformation, and a
 * RecordingJob owns a RecordingJobConfiguration that points at a recording by token. Every
 * non-nullable string starts as an empty string, and every list and dictionary starts as an empty
 * collection, so readers can enumerate them without null checks. Properties typed as nullable mark
 * data that may simply be absent.
 */
using System;
using System.Collections.Generic;

namespace SyraTra.Core.Models.Recording
{
    /// <summary>
    /// Metadata attribute capabilities
    /// </summary>
    public class MetadataAttributes
    {
        public bool CanContainPTZ { get; set; }
        public bool CanContainAnalytics { get; set; }
        public bool CanContainNotifications { get; set; }
    }

    /// <summary>
    /// Track Information Extension
    /// </summary>
    public class TrackInformationExtension
    {
        /// <summary>
        /// Starts as an empty dictionary, so extension entries can be added straight away; only
        /// string keys and string values fit, and with Dictionary semantics the indexer overwrites
        /// a duplicate key while Add throws on one.
        /// </summary>
        public Dictionary<string, string> Any { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Recording Information structure
    /// </summary>
    public class RecordingInformation
    {
        public bool EarliestRecording { get; set; }
        public bool LatestRecording { get; set; }
        public string? Content { get; set; }
        /// <summary>
        /// Created eagerly, so the source fields read as empty strings rather than null when
        /// nothing was filled in.
        /// </summary>
        public RecordingSourceInformation RecordingStatus { get; set; } = new RecordingSourceInformation();
    }

    /// <summary>
    /// Find Event Result structure
    /// </summary>
    public class FindEventResult
    {
        public string RecordingToken { get; set; } = string.Empty;
        public string TrackToken { get; set; } = string.Empty;
        public DateTime Time { get; set; }
        /// <summary>
        /// The nested event carries its own Time, separate from the Time above; any DateTime left
        /// unset stays at DateTime.MinValue.
        /// </summary>
        public RecordingEvent Event { get; set; } = new RecordingEvent();
        public bool StartStateEvent { get; set; }
    }

    /// <summary>
    /// Recording Event structure
    /// </summary>
    public class RecordingEvent
    {
        public DateTime Time { get; set; }
        public string Topic { get; set; } = string.Empty;
        public Dictionary<string, string> SimpleItems { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Replay URI structure
    /// </summary>
    public class ReplayUri
    {
        public string Uri { get; set; } = string.Empty;
        /// <summary>
        /// Kept as an ISO 8601 duration string rather than a TimeSpan, so "PT60S" means sixty
        /// seconds, and nothing here parses or checks the text.
        /// </summary>
        public string Timeout { get; set; } = "PT60S";
        public bool InvalidAfterConnect { get; set; }
        public bool InvalidAfterReboot { get; set; }
    }

    /// <summary>
    /// Recording Capabilities
    /// </summary>
    public class RecordingCapabilities
    {
        public string Encoding { get; set; } = string.Empty;
        public bool DynamicRecordings { get; set; }
        public bool DynamicTracks { get; set; }
        /// <summary>
        /// MaxRecordings, MaxTotalRate and MaxRate default to 0 when unset, so 0 cannot be told
        /// apart from a value that was never reported.
        /// </summary>
        public int MaxRecordings { get; set; }
        public int MaxTotalRate { get; set; }
        public int MaxRate { get; set; }
    }

    /// <summary>
    /// Replay Capabilities
    /// </summary>
    public class ReplayCapabilities
    {
        public bool ReversePlayback { get; set; }
        public float SessionTimeoutRange { get; set; }
        public bool RTP_RTSP_TCP { get; set; }
        public float RTSPTimeoutRange { get; set; }
    }

    /// <summary>
    /// Recording structure
    /// </summary>
    public class Recording
    {
        public string RecordingToken { get; set; } = string.Empty;
        public RecordingConfiguration Configuration { get; set; } = new RecordingConfiguration();
        /// <summary>
        /// Starts empty, so a recording with no tracks enumerates as zero items rather than
        /// throwing.
        /// </summary>
        public List<Track> Tracks { get; set; } = new List<Track>();
    }

    /// <summary>
    /// Recording Configuration structure
    /// </summary>
    public class RecordingConfiguration
    {
        /// <summary>
        /// Source may be null while Content is never null by default, and a null
        /// MaximumRetentionTime means no retention limit was given.
        /// </summary>
        public RecordingSource? Source { get; set; }
        public string Content { get; set; } = string.Empty;
        public TimeSpan? MaximumRetentionTime { get; set; }
    }

    /// <summary>
    /// Recording Source Information structure
    /// </summary>
    public class RecordingSourceInformation
    {
        public string SourceId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Location { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
    }

    /// <summary>
    /// Source of a recording (the same information under the name its configuration uses)
    /// </summary>
    public class RecordingSource : RecordingSourceInformation
    {
    }

    /// <summary>
    /// Track structure
    /// </summary>
    public class Track
    {
        public string TrackToken { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public TrackType TrackType { get; set; }
        /// <summary>
        /// DataFrom and DataTo are null when no range is known, and nothing here requires DataFrom
        /// to come before DataTo.
        /// </summary>
        public DateTime? DataFrom { get; set; }
        public DateTime? DataTo { get; set; }
    }

    /// <summary>
    /// Recording Job structure
    /// </summary>
    public class RecordingJob
    {
        public string JobToken { get; set; } = string.Empty;
        public RecordingJobConfiguration JobConfiguration { get; set; } = new RecordingJobConfiguration();
    }

    /// <summary>
    /// Recording Job Configuration structure
    /// </summary>
    public class RecordingJobConfiguration
    {
        /// <summary>
        /// Links the job to a Recording only by matching this string against
        /// Recording.RecordingToken; no check that such a recording exists is made here.
        /// </summary>
        public string RecordingToken { get; set; } = string.Empty;
        public RecordingJobMode Mode { get; set; }
        public int Priority { get; set; }
    }

    /// <summary>
    /// Recording Job State structure
    /// </summary>
    public class RecordingJobState
    {
        /// <summary>
        /// Free text, so any state value is accepted as given.
        /// </summary>
        public string State { get; set; } = string.Empty;
    }

    /// <summary>
    /// Search Scope structure
    /// </summary>
    public class SearchScope
    {
        /// <summary>
        /// Both inclusion lists start empty, and RecordingInformationFilter stays null when no
        /// filter is set.
        /// </summary>
        public List<SourceReference> IncludedSources { get; set; } = new List<SourceReference>();
        public List<string> IncludedRecordings { get; set; } = new List<string>();
        public string? RecordingInformationFilter { get; set; }
    }

    /// <summary>
    /// Source Reference structure
    /// </summary>
    public class SourceReference
    {
        public string Token { get; set; } = string.Empty;
        public string? Type { get; set; }
    }

    /// <summary>
    /// Find Recording Result structure
    /// </summary>
    public class FindRecordingResult
    {
        public string RecordingToken { get; set; } = string.Empty;
        public RecordingInformation RecordingInformation { get; set; } = new RecordingInformation();
        /// <summary>
        /// May be empty when a result lists no tracks.
        /// </summary>
        public List<TrackInformation> TrackInformation { get; set; } = new List<TrackInformation>();
    }

    /// <summary>
    /// Track Information structure
    /// </summary>
    public class TrackInformation
    {
        public string TrackToken { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public TrackType TrackType { get; set; }
        public DateTime? DataFrom { get; set; }
        public DateTime? DataTo { get; set; }
        /// <summary>
        /// Each attribute block is optional on its own, and nothing here ties which of the three is
        /// set to the value of TrackType.
        /// </summary>
        public VideoAttributes? VideoAttributes { get; set; }
        public AudioAttributes? AudioAttributes { get; set; }
        public MetadataAttributes? MetadataAttributes { get; set; }
    }

    /// <summary>
    /// Video attributes of a track
    /// </summary>
    public class VideoAttributes
    {
        public int? Bitrate { get; set; }
        /// <summary>
        /// Width and Height default to 0 when not set, while Bitrate, Framerate and Encoding use
        /// null to mark a missing value.
        /// </summary>
        public int Width { get; set; }
        public int Height { get; set; }
        public float? Framerate { get; set; }
        public string? Encoding { get; set; }
    }

    /// <summary>
    /// Audio attributes of a track
    /// </summary>
    public class AudioAttributes
    {
        public int? Bitrate { get; set; }
        public string? Encoding { get; set; }
        public int? Samplerate { get; set; }
    }
}
