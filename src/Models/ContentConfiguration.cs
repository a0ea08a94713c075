namespace DormeTec.Models;

/// <summary>
/// Lists default to empty, so absent sections deserialize as empty rather than null.
/// </summary>
public sealed class ContentConfiguration
{
    public List<NewsConfiguration> News { get; set; } = [];
    public EventConfiguration Event { get; set; } = new();
    public List<FeatureConfiguration> Features { get; set; } = [];
    public List<ModConfiguration> Mods { get; set; } = [];
}
