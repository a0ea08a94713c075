/*
 * Immutable record of one news entry; ChannelId defaults to empty and Source defaults to "news".
 */
using System;

namespace DormeTec.Services;

public sealed record ProjectNewsItem(
    string Id,
    string Category,
    string Title,
    string Description,
    DateTimeOffset PublishedAt,
    string ImageUrl,
    string Url,
    string ChannelId = "",
    string Source = "news");
