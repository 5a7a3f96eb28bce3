using SyraTra.Core.Models.Recording;

namespace SyraTra.Core.Recording;

/// <summary>
/// Service interface for ONVIF Search operations
/// </summary>
public interface ISearchService
{
    /// <summary>
    /// Search for recordings
    /// </summary>
    Task<string> FindRecordingsAsync(SearchScope scope, int maxMatches = 100, TimeSpan? keepAliveTime = null);

    /// <summary>
    /// Get recording search results
    /// </summary>
    Task<List<FindRecordingResult>> GetRecordingSearchResultsAsync(string searchToken, int minResults = 1, int maxResults = 100, TimeSpan? waitTime = null);

    /// <summary>
    /// Search for events
    /// </summary>
    Task<string> FindEventsAsync(DateTime startPoint, DateTime? endPoint, SearchScope scope, EventFilter? searchFilter = null, bool includeStartState = false, int maxMatches = 100, TimeSpan? keepAliveTime = null);

    /// <summary>
    /// Get event search results
    /// </summary>
    Task<List<FindEventResult>> GetEventSearchResultsAsync(string searchToken, int minResults = 1, int maxResults = 100, TimeSpan? waitTime = null);

    /// <summary>
    /// Search for PTZ position
    /// </summary>
    Task<string> FindPTZPositionAsync(DateTime startPoint, DateTime? endPoint, SearchScope scope, PTZPositionFilter? searchFilter = null, int maxMatches = 100, TimeSpan? keepAliveTime = null);

    /// <summary>
    /// Search for metadata
    /// </summary>
    Task<string> FindMetadataAsync(DateTime startPoint, DateTime? endPoint, SearchScope scope, MetadataFilter? metadataFilter = null, int maxMatches = 100, TimeSpan? keepAliveTime = null);

    /// <summary>
    /// Get recording information
    /// </summary>
    Task<RecordingInformation> GetRecordingInformationAsync(string recordingToken);

    /// <summary>
    /// Get media attributes for recordings
    /// </summary>
    Task<List<TrackInformation>> GetMediaAttributesAsync(List<string> recordingTokens, DateTime time);

    /// <summary>
    /// End a search
    /// </summary>
    Task EndSearchAsync(string searchToken);

    /// <summary>
    /// Get search state
    /// </summary>
    Task<SearchState> GetSearchStateAsync(string searchToken);
}

/// <summary>
/// Search state
/// </summary>
public enum SearchState
{
    /// <summary>
    /// Queued is 0, so a default or unassigned SearchState reads as Queued, not Unknown.
    /// </summary>
    Queued = 0,
    /// <summary>
    /// The search has started and has not yet finished.
    /// </summary>
    Searching = 1,
    Completed = 2,
    /// <summary>
    /// Unknown is 3 here, while PanTiltStatus and ZoomStatus use 0 for Unknown. Code that treats an
    /// enum's zero value as "unknown" must not carry that over to this enum. The explicit values
    /// keep the numbering fixed if members are reordered.
    /// </summary>
    Unknown = 3
}
