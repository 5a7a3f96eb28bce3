namespace SyraTra.Core.Recording;

/// <summary>
/// Replay configuration for ONVIF Replay Control Service
/// </summary>
public class ReplayConfiguration
{
    /// <summary>
    /// Session timeout for replay
    /// </summary>
    public TimeSpan SessionTimeout { get; set; }
}
