namespace SyraTra.Core.Models.Recording;

/// <summary>
/// Represents the recording job mode
/// </summary>
public enum RecordingJobMode
{
    /// <summary>
    /// Active mode - recording is active
    /// </summary>
    Active = 0,

    /// <summary>
    /// Idle mode - recording is idle
    /// </summary>
    Idle = 1,

    /// <summary>
    /// Scheduled mode - recording follows schedule
    /// </summary>
    Scheduled = 2
}
