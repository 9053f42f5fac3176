namespace Deskfolio.Server.Models;

/// <summary>
/// Document numbering state: the last number issued and a configurable
/// prefix.
/// </summary>
public class SequenceCounter
{
    public int Id { get; set; }

    public string Prefix { get; set; } = string.Empty;

    /// <summary>
    /// Starts at 0 before any number has been issued.
    /// </summary>
    public int LastNumber { get; set; }
}
