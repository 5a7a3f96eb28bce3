namespace SyraTra.Core.Models.PTZ;

/// <summary>
/// Represents the status of the Zoom axis
/// </summary>
public enum ZoomStatus
{
    /// <summary>
    /// Unknown status
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// Zoom is idle
    /// </summary>
    NotMoving = 1,

    /// <summary>
    /// Zoom is moving
    /// </summary>
    Moving = 2,

    /// <summary>
    /// Zoom encountered an error
    /// </summary>
    Error = 3
}
