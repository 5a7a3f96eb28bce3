namespace SyraTra.Core.Recording;

/// <summary>
/// PTZ position filter for recording search (ONVIF Recording Search Service)
/// </summary>
public class PTZPositionFilter
{
    /// <summary>
    /// Minimum pan position
    /// </summary>
    public float? MinPanPosition { get; set; }
    
    /// <summary>
    /// Maximum pan position
    /// </summary>
    public float? MaxPanPosition { get; set; }
    
    /// <summary>
    /// Minimum tilt position
    /// </summary>
    public float? MinTiltPosition { get; set; }
    
    /// <summary>
    /// Maximum tilt position
    /// </summary>
    public float? MaxTiltPosition { get; set; }
    
    /// <summary>
    /// Minimum zoom position
    /// </summary>
    public float? MinZoomPosition { get; set; }
    
    /// <summary>
    /// Maximum zoom position
    /// </summary>
    public float? MaxZoomPosition { get; set; }
    
    /// <summary>
    /// Enter or exit position
    /// </summary>
    public bool? EnterOrExit { get; set; }
}
