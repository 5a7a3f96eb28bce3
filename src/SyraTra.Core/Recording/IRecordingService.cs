using SyraTra.Core.Models.Recording;

namespace SyraTra.Core.Recording;

/// <summary>
/// Service interface for ONVIF Recording operations
/// </summary>
public interface IRecordingService
{
    /// <summary>
    /// Get service capabilities for Recording
    /// </summary>
    Task<RecordingCapabilities> GetServiceCapabilitiesAsync();

    /// <summary>
    /// Get all recordings
    /// </summary>
    Task<List<Models.Recording.Recording>> GetRecordingsAsync();

    /// <summary>
    /// Get a specific recording
    /// </summary>
    Task<Models.Recording.Recording?> GetRecordingAsync(string recordingToken);

    /// <summary>
    /// Create a new recording
    /// </summary>
    Task<string> CreateRecordingAsync(RecordingConfiguration configuration);

    /// <summary>
    /// Delete a recording
    /// </summary>
    Task DeleteRecordingAsync(string recordingToken);

    /// <summary>
    /// Set recording configuration
    /// </summary>
    Task SetRecordingConfigurationAsync(string recordingToken, RecordingConfiguration configuration);

    /// <summary>
    /// Get all recording jobs
    /// </summary>
    Task<List<RecordingJob>> GetRecordingJobsAsync();

    /// <summary>
    /// Get a specific recording job
    /// </summary>
    Task<RecordingJob?> GetRecordingJobAsync(string jobToken);

    /// <summary>
    /// Create a new recording job
    /// </summary>
    Task<string> CreateRecordingJobAsync(RecordingJobConfiguration jobConfiguration);

    /// <summary>
    /// Delete a recording job
    /// </summary>
    Task DeleteRecordingJobAsync(string jobToken);

    /// <summary>
    /// Set recording job configuration
    /// </summary>
    Task SetRecordingJobConfigurationAsync(string jobToken, RecordingJobConfiguration jobConfiguration);

    /// <summary>
    /// Set recording job mode
    /// </summary>
    Task SetRecordingJobModeAsync(string jobToken, RecordingJobMode mode);

    /// <summary>
    /// Get recording job state
    /// </summary>
    Task<RecordingJobState> GetRecordingJobStateAsync(string jobToken);

    /// <summary>
    /// Export recording (for clip export)
    /// </summary>
    Task<string> ExportRecordingAsync(string recordingToken, DateTime startTime, DateTime endTime, List<string>? trackTokens = null);

    /// <summary>
    /// Stop exporting recording
    /// </summary>
    Task StopExportRecordingAsync(string operationToken);

    /// <summary>
    /// Get export recording state
    /// </summary>
    Task<string> GetExportRecordingStateAsync(string operationToken);
}
