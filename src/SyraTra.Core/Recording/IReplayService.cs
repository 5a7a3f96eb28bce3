using SyraTra.Core.Models.Recording;

namespace SyraTra.Core.Recording;

/// <summary>
/// Service interface for ONVIF Replay operations
/// </summary>
public interface IReplayService
{
    /// <summary>
    /// Get service capabilities for Replay
    /// </summary>
    Task<ReplayCapabilities> GetServiceCapabilitiesAsync();

    /// <summary>
    /// Get replay URI for a recording
    /// </summary>
    Task<ReplayUri> GetReplayUriAsync(string recordingToken, StreamSetup streamSetup);

    /// <summary>
    /// Get replay configuration
    /// </summary>
    Task<ReplayConfiguration> GetReplayConfigurationAsync();

    /// <summary>
    /// Set replay configuration
    /// </summary>
    Task SetReplayConfigurationAsync(ReplayConfiguration configuration);
}
