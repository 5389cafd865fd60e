/*
 * Media kinds and source providers for link extraction; default(LinkMediaProvider) is DirectHttps.
 */
using System.Text.Json.Serialization;

namespace ObnoRa.Core.Models;

public enum LinkMediaKind
{
    Video,
    Audio
}

public enum LinkMediaProvider
{
    DirectHttps,
    Douyin,
    WeChatChannels,
    YouTube,
    TikTok,
    Bilibili,
    Xiaohongshu,
    Instagram,
    Vimeo
}
