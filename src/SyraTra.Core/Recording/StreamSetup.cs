namespace SyraTra.Core.Recording;

/// <summary>
/// Stream setup for recording
/// </summary>
public class StreamSetup
{
    /// <summary>
    /// Stream type
    /// </summary>
    public StreamType Stream { get; set; }
    
    /// <summary>
    /// Transport configuration
    /// </summary>
    public Transport Transport { get; set; } = new();
}

/// <summary>
/// Transport configuration
/// </summary>
public class Transport
{
    /// <summary>
    /// Transport protocol
    /// </summary>
    public TransportProtocol Protocol { get; set; }
}
