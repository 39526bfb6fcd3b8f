namespace HighspeedMonitor;

/// <summary>Identifies a network adapter by id, name and type.</summary>
public sealed class KnownAdapter
{
    /// <summary>
    /// Defaults to an empty string rather than null.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
}
