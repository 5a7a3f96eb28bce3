namespace SyraTra.Core.Recording;

/// <summary>
/// Event filter for recording search
/// </summary>
public class EventFilter
{
    /// <summary>
    /// Topic expression
    /// </summary>
    public List<string> TopicExpression { get; set; } = new();
    
    /// <summary>
    /// Message content
    /// </summary>
    public string? MessageContent { get; set; }
}
