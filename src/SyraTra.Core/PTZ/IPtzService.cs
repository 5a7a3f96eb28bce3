using SyraTra.Core.Models.PTZ;

namespace SyraTra.Core.PTZ;

/// <summary>
/// Service interface for ONVIF PTZ (Pan-Tilt-Zoom) control operations
/// </summary>
public interface IPtzService
{
    /// <summary>
    /// Absolute move to specified position
    /// </summary>
    Task AbsoluteMoveAsync(string profileToken, PtzPosition position);

    /// <summary>
    /// Relative move by specified translation
    /// </summary>
    Task RelativeMoveAsync(string profileToken, PtzVector translation);

    /// <summary>
    /// Stop all PTZ movement
    /// </summary>
    Task StopAsync(string profileToken);

    /// <summary>
    /// Get list of PTZ presets
    /// </summary>
    Task<List<PtzPreset>> GetPresetsAsync(string profileToken);

    /// <summary>
    /// Go to a PTZ preset
    /// </summary>
    Task GotoPresetAsync(string profileToken, string presetToken);

    /// <summary>
    /// Set current position as a PTZ preset
    /// </summary>
    Task<string> SetPresetAsync(string profileToken, string? presetName = null, string? presetToken = null);

    /// <summary>
    /// Get the current PTZ position
    /// Important for retrieving current position before absolute moves
    /// </summary>
    Task<PtzPosition> GetPositionAsync(string profileToken);

    #region Continuous Move

    /// <summary>
    /// Continuous PTZ move with specified velocity
    /// Device will continue moving until Stop() is called
    /// </summary>
    Task ContinuousMoveAsync(string profileToken, PtzVector velocity, TimeSpan? timeout = null);

    #endregion

    #region Tour Management

    /// <summary>
    /// Get all configured tours
    /// </summary>
    Task<List<PtzTour>> GetToursAsync(string profileToken);

        /// <summary>
    /// Get a specific tour
    /// </summary>
    Task<PtzTour> GetTourAsync(string profileToken, string tourToken);

    /// <summary>
    /// Create a new tour
    /// </summary>
    Task<string> CreateTourAsync(string profileToken, PtzTour tour);

    /// <summary>
    /// Update an existing tour
    /// </summary>
    Task UpdateTourAsync(string profileToken, PtzTour tour);

    /// <summary>
    /// Delete a tour
    /// </summary>
    Task DeleteTourAsync(string profileToken, string tourToken);

    /// <summary>
    /// Start tour playback
    /// </summary>
    Task StartTourAsync(string profileToken, string tourToken);

    /// <summary>
    /// Stop tour playback
    /// </summary>
    Task StopTourAsync(string profileToken, string tourToken);

    /// <summary>
    /// Pause tour playback
    /// </summary>
    Task PauseTourAsync(string profileToken, string tourToken);

    /// <summary>
    /// Get available tour options
    /// </summary>
    Task<TourOptions> GetTourOptionsAsync(string profileToken);

    #endregion

    #region Auxiliary Commands

    /// <summary>
    /// Send auxiliary command for vendor-specific extensions
    /// Enables IR illuminator control, wipers, etc.
    /// </summary>
    Task<string> SendAuxiliaryCommandAsync(string profileToken, string auxiliaryCommand);

    /// <summary>
    /// Get supported auxiliary commands
    /// </summary>
    Task<List<string>> GetSupportedAuxiliaryCommandsAsync(string profileToken);

    /// <summary>
    /// Get detailed PTZ movement status
    /// </summary>
    Task<PtzStatus> GetStatusAsync(string profileToken);

    #endregion
}
