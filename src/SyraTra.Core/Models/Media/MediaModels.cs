namespace SyraTra.Core.Models.Media;

/// <summary>
/// ONVIF media profile
/// </summary>
public class MediaProfile
{
    /// <summary>Profile token</summary>
    public string Token { get; set; } = string.Empty;

    /// <summary>Profile name</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Whether the profile is fixed on the device</summary>
    public bool Fixed { get; set; }

    /// <summary>Video source configuration</summary>
    public VideoSourceConfiguration? VideoSource { get; set; }

    /// <summary>Token of the physical video source</summary>
    public string VideoSourceToken { get; set; } = string.Empty;

    /// <summary>Video encoder configuration</summary>
    public VideoEncoderConfiguration? VideoEncoder { get; set; }

    /// <summary>PTZ configuration</summary>
    public PTZConfiguration? PTZ { get; set; }

    /// <summary>Audio source configuration</summary>
    public AudioSourceConfiguration? AudioSource { get; set; }

    /// <summary>Audio encoder configuration</summary>
    public AudioConfiguration? AudioEncoder { get; set; }

    /// <summary>Video stream URI</summary>
    public string? StreamUri { get; set; }

    /// <summary>Snapshot URI</summary>
    public string? SnapshotUri { get; set; }

    /// <summary>Audio stream URI</summary>
    public string? AudioStreamUri { get; set; }

    /// <summary>Whether the profile carries audio</summary>
    public bool HasAudio => AudioSource != null || AudioEncoder != null;
}

/// <summary>
/// Video source configuration
/// </summary>
public class VideoSourceConfiguration
{
    /// <summary>Configuration token</summary>
    public string Token { get; set; } = string.Empty;

    /// <summary>Configuration name</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Token of the physical video source</summary>
    public string SourceToken { get; set; } = string.Empty;

    /// <summary>Number of profiles using the configuration</summary>
    public int UseCount { get; set; }

    /// <summary>Capture window</summary>
    public ViewPort? Bounds { get; set; }
}

/// <summary>
/// Rectangle of a video source
/// </summary>
public class ViewPort
{
    /// <summary>Left edge</summary>
    public int X { get; set; }

    /// <summary>Top edge</summary>
    public int Y { get; set; }

    /// <summary>Width</summary>
    public int Width { get; set; }

    /// <summary>Height</summary>
    public int Height { get; set; }
}

/// <summary>
/// Video encoder configuration
/// </summary>
public class VideoEncoderConfiguration
{
    /// <summary>Configuration token</summary>
    public string Token { get; set; } = string.Empty;

    /// <summary>Configuration name</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Encoding (JPEG, MPEG4, H264)</summary>
    public string Encoding { get; set; } = string.Empty;

    /// <summary>Width in pixels</summary>
    public int Width { get; set; }

    /// <summary>Height in pixels</summary>
    public int Height { get; set; }

    /// <summary>Quality</summary>
    public float Quality { get; set; }

    /// <summary>Frame rate limit</summary>
    public int FrameRate { get; set; }

    /// <summary>Bitrate limit in kbit/s</summary>
    public int Bitrate { get; set; }

    /// <summary>Guaranteed frame rate, when the device gives one</summary>
    public string? GuaranteedFrameRate { get; set; }
}

/// <summary>
/// PTZ configuration of a profile
/// </summary>
public class PTZConfiguration
{
    /// <summary>Configuration token</summary>
    public string Token { get; set; } = string.Empty;

    /// <summary>Configuration name</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Token of the PTZ node</summary>
    public string NodeToken { get; set; } = string.Empty;
}

/// <summary>
/// Audio source configuration
/// </summary>
public class AudioSourceConfiguration
{
    /// <summary>Configuration token</summary>
    public string Token { get; set; } = string.Empty;

    /// <summary>Configuration name</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Number of profiles using the configuration</summary>
    public int UseCount { get; set; }

    /// <summary>Token of the physical audio source</summary>
    public string SourceToken { get; set; } = string.Empty;
}

/// <summary>
/// Audio encoder configuration
/// </summary>
public class AudioConfiguration
{
    /// <summary>Configuration token</summary>
    public string Token { get; set; } = string.Empty;

    /// <summary>Configuration name</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Number of profiles using the configuration</summary>
    public int UseCount { get; set; }

    /// <summary>Bitrate in kbit/s</summary>
    public int Bitrate { get; set; }

    /// <summary>Sample rate in kHz</summary>
    public int SampleRate { get; set; }

    /// <summary>Session timeout (xs:duration)</summary>
    public string SessionTimeout { get; set; } = string.Empty;

    /// <summary>Audio encoding</summary>
    public AudioEncoder Encoding { get; set; }
}

/// <summary>
/// Audio encodings
/// </summary>
public enum AudioEncoder
{
    /// <summary>G.711</summary>
    G711,

    /// <summary>G.726</summary>
    G726,

    /// <summary>AAC</summary>
    AAC,

    /// <summary>G.722</summary>
    G722,

    /// <summary>PCM</summary>
    PCM
}

/// <summary>OSD configuration (the media services declare OSD as not implemented)</summary>
public class OsdConfiguration
{
}

/// <summary>OSD configuration options (the media services declare OSD as not implemented)</summary>
public class OsdConfigurationOptions
{
}

/// <summary>Metadata configuration (the media services declare metadata as not implemented)</summary>
public class MetadataConfiguration
{
}

/// <summary>Metadata configuration options (the media services declare metadata as not implemented)</summary>
public class MetadataConfigurationOptions
{
}

/// <summary>Multicast configuration (the media services declare multicast as not implemented)</summary>
public class MulticastConfiguration
{
}
