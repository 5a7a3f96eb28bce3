namespace SyraTra.Core.Models.PTZ;

/// <summary>
/// Represents the tour execution status
/// </summary>
public enum TourStatus
{
    /// <summary>
    /// Idle - not touring
    /// </summary>
    Idle = 0,

    /// <summary>
    /// Actively touring
    /// </summary>
    Touring = 1,

    /// <summary>
    /// Tour is paused
    /// </summary>
    Paused = 2,

    /// <summary>
    /// Tour encountered an error
    /// </summary>
    Error = 3
}
