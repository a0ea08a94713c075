/*
 * Holds the launcher's display content: news items, a single event, feature entries and mods, each
 * with its own settings class.
 */
namespace DormeTec.Models;

public sealed class ContentConfiguration
{
    public List<NewsConfiguration> News { get; set; } = [];
    /// <summary>
    /// Event is one object rather than a list, and a new instance starts with empty lists and an
    /// empty event, never null.
    /// </summary>
    public EventConfiguration Event { get; set; } = new();
    public List<FeatureConfiguration> Features { get; set; } = [];
    public List<ModConfiguration> Mods { get; set; } = [];
}

public sealed class NewsConfiguration
{
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

public sealed class EventConfiguration
{
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

public sealed class FeatureConfiguration
{
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
