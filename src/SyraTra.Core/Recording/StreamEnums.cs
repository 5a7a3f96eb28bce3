namespace SyraTra.Core.Recording;

/// <summary>
/// Stream network protocol types for ONVIF Recording streaming
/// </summary>
public enum StreamType
{
    /// <summary>
    /// RTP unicast stream over UDP
    /// </summary>
    RTP_Unicast,

    /// <summary>
    /// RTP multicast stream
    /// </summary>
    RTP_Multicast
}

/// <summary>
/// Network transport protocols for streaming
/// </summary>
public enum TransportProtocol
{
    /// <summary>
    /// UDP transport protocol
    /// </summary>
    UDP,

    /// <summary>
    /// TCP transport protocol
    /// </summary>
    TCP,

    /// <summary>
    /// RTSP tunneling transport protocol
    /// </summary>
    RTSP,

    /// <summary>
    /// HTTP tunneling transport protocol
    /// </summary>
    HTTP
}
