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
}
