namespace SyraTra.Core.Models.Imaging;

/// <summary>
/// Imaging settings of a video source
/// </summary>
public class ImagingSettings
{
    /// <summary>Brightness</summary>
    public float? Brightness { get; set; }

    /// <summary>Contrast</summary>
    public float? Contrast { get; set; }

    /// <summary>Color saturation</summary>
    public float? ColorSaturation { get; set; }

    /// <summary>Sharpness</summary>
    public float? Sharpness { get; set; }

    /// <summary>Focus configuration</summary>
    public FocusConfiguration? Focus { get; set; }
}

/// <summary>
/// Focus configuration
/// </summary>
public class FocusConfiguration
{
    /// <summary>AUTO or MANUAL</summary>
    public string AutoFocusMode { get; set; } = string.Empty;

    /// <summary>Default focus speed</summary>
    public float? DefaultSpeed { get; set; }
}

/// <summary>
/// Ranges of the imaging settings
/// </summary>
public class ImagingOptions
{
    /// <summary>Minimum brightness</summary>
    public float? BrightnessMin { get; set; }

    /// <summary>Maximum brightness</summary>
    public float? BrightnessMax { get; set; }

    /// <summary>Minimum contrast</summary>
    public float? ContrastMin { get; set; }

    /// <summary>Maximum contrast</summary>
    public float? ContrastMax { get; set; }

    /// <summary>Minimum color saturation</summary>
    public float? ColorSaturationMin { get; set; }

    /// <summary>Maximum color saturation</summary>
    public float? ColorSaturationMax { get; set; }

    /// <summary>Minimum sharpness</summary>
    public float? SharpnessMin { get; set; }

    /// <summary>Maximum sharpness</summary>
    public float? SharpnessMax { get; set; }
}

/// <summary>
/// Focus status
/// </summary>
public class FocusStatus
{
    /// <summary>Focus position</summary>
    public float Position { get; set; }
}

/// <summary>Focus move (advanced imaging is declared not implemented)</summary>
public class FocusMove
{
}

/// <summary>Advanced focus configuration (advanced imaging is declared not implemented)</summary>
public class AdvancedFocusConfiguration
{
}

/// <summary>IR cut filter configuration (advanced imaging is declared not implemented)</summary>
public class IrCutFilterConfiguration
{
}

/// <summary>Wide dynamic range settings (advanced imaging is declared not implemented)</summary>
public class WideDynamicRangeSettings
{
}

/// <summary>White balance settings (advanced imaging is declared not implemented)</summary>
public class WhiteBalanceSettings
{
}

/// <summary>Defogging settings (advanced imaging is declared not implemented)</summary>
public class DefoggingSettings
{
}

/// <summary>Image stabilization settings (advanced imaging is declared not implemented)</summary>
public class ImageStabilizationSettings
{
}
