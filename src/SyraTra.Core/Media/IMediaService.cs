using SyraTra.Core.Models.Media;

namespace SyraTra.Core.Media;

/// <summary>
/// ONVIF media service (Media1 or Media2)
/// </summary>
public interface IMediaService
{
    /// <summary>Gets all media profiles with their stream and snapshot URIs</summary>
    Task<List<MediaProfile>> GetMediaProfilesAsync();

    /// <summary>Gets one media profile</summary>
    Task<MediaProfile> GetMediaProfileAsync(string profileToken);

    /// <summary>Gets a video encoder configuration</summary>
    Task<VideoEncoderConfiguration> GetVideoEncoderConfigurationAsync(string configurationToken);

    /// <summary>Sets a video encoder configuration</summary>
    Task SetVideoEncoderConfigurationAsync(string profileToken, VideoEncoderConfiguration configuration);

    /// <summary>Gets the stream URI of a profile</summary>
    Task<string?> GetStreamUri(string profileToken);

    /// <summary>Gets the snapshot URI of a profile</summary>
    Task<string?> GetSnapshotUri(string profileToken);

    /// <summary>Gets all OSDs</summary>
    Task<List<OsdConfiguration>> GetOsdsAsync();

    /// <summary>Gets an OSD</summary>
    Task<OsdConfiguration> GetOsdAsync(string osdToken);

    /// <summary>Creates an OSD</summary>
    Task<string> CreateOsdAsync(OsdConfiguration osdConfiguration);

    /// <summary>Updates an OSD</summary>
    Task UpdateOsdAsync(OsdConfiguration osdConfiguration);

    /// <summary>Deletes an OSD</summary>
    Task DeleteOsdAsync(string osdToken);

    /// <summary>Gets the OSD configuration options</summary>
    Task<OsdConfigurationOptions> GetOsdConfigurationOptionsAsync(string configurationToken);

    /// <summary>Gets all metadata configurations</summary>
    Task<List<MetadataConfiguration>> GetMetadataConfigurationsAsync();

    /// <summary>Gets a metadata configuration</summary>
    Task<MetadataConfiguration> GetMetadataConfigurationAsync(string metadataToken);

    /// <summary>Creates a metadata configuration</summary>
    Task<string> CreateMetadataConfigurationAsync(MetadataConfiguration metadataConfiguration);

    /// <summary>Updates a metadata configuration</summary>
    Task UpdateMetadataConfigurationAsync(MetadataConfiguration metadataConfiguration);

    /// <summary>Deletes a metadata configuration</summary>
    Task DeleteMetadataConfigurationAsync(string metadataToken);

    /// <summary>Gets the metadata configuration options</summary>
    Task<MetadataConfigurationOptions> GetMetadataConfigurationOptionsAsync(string configurationToken);

    /// <summary>Gets the multicast configuration of a profile</summary>
    Task<MulticastConfiguration> GetMulticastConfigurationAsync(string profileToken);

    /// <summary>Sets the multicast configuration of a profile</summary>
    Task SetMulticastConfigurationAsync(string profileToken, MulticastConfiguration configuration);
}
