namespace SyraTra.Core.Recording;

/// <summary>
/// Metadata filter for recording search
/// </summary>
public class MetadataFilter
{
    /// <summary>
    /// Metadata stream filter
    /// </summary>
    public string MetadataStreamFilter { get; set; } = string.Empty;
}
