/*
 * Immutable snapshot of a news feed: source IDs, update time and items.
 */
using System;

namespace DormeTec.Services;

public sealed record ProjectNewsFeed(
    string GuildId,
    string ChannelId,
    string DevBlogChannelId,
    DateTimeOffset UpdatedAt,
    ProjectNewsItem[] Items);
