namespace SyraTra.Core.Models.PTZ;

/// <summary>
/// Represents the status of Pan and Tilt axes
/// </summary>
public enum PanTiltStatus
{
    /// <summary>
    /// Unknown status
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// Device is idle
    /// </summary>
    NotMoving = 1,

    /// <summary>
    /// Device is moving
    /// </summary>
    Moving = 2,

    /// <summary>
    /// Device encountered an error
    /// </summary>
    Error = 3
}
