using SyraTra.Core.Models.Imaging;

namespace SyraTra.Core.Imaging;

/// <summary>
/// ONVIF imaging service
/// </summary>
public interface IImagingService
{
    /// <summary>Gets the imaging settings of a video source</summary>
    Task<ImagingSettings> GetImagingSettingsAsync(string videoSourceToken);

    /// <summary>Sets the imaging settings of a video source</summary>
    Task SetImagingSettingsAsync(string videoSourceToken, ImagingSettings settings);

    /// <summary>Gets the ranges of the imaging settings</summary>
    Task<ImagingOptions> GetImagingOptionsAsync(string videoSourceToken);

    /// <summary>Gets the focus status</summary>
    Task<FocusStatus> GetFocusStatusAsync(string videoSourceToken);

    /// <summary>Moves the focus</summary>
    Task MoveFocusAsync(string videoSourceToken, FocusMove focusMove);

    /// <summary>Stops a focus move</summary>
    Task StopFocusAsync(string videoSourceToken);

    /// <summary>Gets the focus configuration</summary>
    Task<AdvancedFocusConfiguration> GetFocusConfigurationAsync(string videoSourceToken);

    /// <summary>Sets the focus configuration</summary>
    Task SetFocusConfigurationAsync(string videoSourceToken, AdvancedFocusConfiguration configuration);

    /// <summary>Gets the IR cut filter configuration</summary>
    Task<IrCutFilterConfiguration> GetIrCutFilterConfigurationAsync(string videoSourceToken);

    /// <summary>Sets the IR cut filter configuration</summary>
    Task SetIrCutFilterConfigurationAsync(string videoSourceToken, IrCutFilterConfiguration configuration);

    /// <summary>Gets the wide dynamic range settings</summary>
    Task<WideDynamicRangeSettings> GetWideDynamicRangeSettingsAsync(string videoSourceToken);

    /// <summary>Sets the wide dynamic range settings</summary>
    Task SetWideDynamicRangeSettingsAsync(string videoSourceToken, WideDynamicRangeSettings settings);

    /// <summary>Gets the white balance settings</summary>
    Task<WhiteBalanceSettings> GetWhiteBalanceSettingsAsync(string videoSourceToken);

    /// <summary>Sets the white balance settings</summary>
    Task SetWhiteBalanceSettingsAsync(string videoSourceToken, WhiteBalanceSettings settings);

    /// <summary>Gets the defogging settings</summary>
    Task<DefoggingSettings> GetDefoggingSettingsAsync(string videoSourceToken);

    /// <summary>Sets the defogging settings</summary>
    Task SetDefoggingSettingsAsync(string videoSourceToken, DefoggingSettings settings);

    /// <summary>Gets the image stabilization settings</summary>
    Task<ImageStabilizationSettings> GetImageStabilizationSettingsAsync(string videoSourceToken);

    /// <summary>Sets the image stabilization settings</summary>
    Task SetImageStabilizationSettingsAsync(string videoSourceToken, ImageStabilizationSettings settings);

    /// <summary>Gets the imaging presets</summary>
    Task<List<string>> GetSupportedImagingPresets(string videoSourceToken);

    /// <summary>Applies an imaging preset</summary>
    Task<bool> ApplyImagingPreset(string videoSourceToken, string presetToken);
}
