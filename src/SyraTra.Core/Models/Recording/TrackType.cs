namespace SyraTra.Core.Models.Recording;

/// <summary>
/// Represents the type of media track
/// </summary>
public enum TrackType
{
    /// <summary>
    /// Video track
    /// </summary>
    Video = 0,

    /// <summary>
    /// Audio track
    /// </summary>
    Audio = 1,

    /// <summary>
    /// Metadata track
    /// </summary>
    Metadata = 2,

    /// <summary>
    /// Extended track
    /// </summary>
    Extended = 3
}
