/*
 * Finds the first HTTPS link in shared text, checks it and names the media provider from its host.
 * FirstClassification picks a candidate with the generated regex, trims trailing punctuation,
 * parses it and passes it to Classify. Classify runs Normalize first, then switches on the
 * lowercased IDN host. Normalize throws ProcessingException for a non-HTTPS scheme, user info, a
 * port other than 443, a blank host or a URL over 4096 characters.
 */
using System.Text.RegularExpressions;
using ObnoRa.Core.Models;

namespace ObnoRa.Core.Services;

public static partial class LinkMediaClassifier
{
    private const string TrailingPunctuation = ".,;:!?)]}>，。；：！？）】》」』";

    public static LinkMediaClassification FirstClassification(string shareText)
    {
        ArgumentNullException.ThrowIfNull(shareText);
        var match = HttpsUrl().Match(shareText);
        if (!match.Success) throw new ProcessingException("没有找到 HTTPS 链接。");
        if (!Uri.TryCreate(match.Value.TrimEnd(TrailingPunctuation.ToCharArray()), UriKind.Absolute, out var source))
            throw new ProcessingException("链接格式无效。");
        return Classify(source);
    }

    public static LinkMediaClassification Classify(Uri source)
    {
        var normalized = Normalize(source);
        // Any host not listed, and weixin.qq.com with a path outside "/s/", falls through to
        // DirectHttps.
        var provider = normalized.IdnHost.ToLowerInvariant() switch
        {
            "v.douyin.com" or "douyin.com" or "www.douyin.com" => LinkMediaProvider.Douyin,
            "channels.weixin.qq.com" => LinkMediaProvider.WeChatChannels,
            "weixin.qq.com" or "www.weixin.qq.com"
                when normalized.AbsolutePath.StartsWith("/s/", StringComparison.OrdinalIgnoreCase) =>
                LinkMediaProvider.WeChatChannels,
            "m.youtube.com" or "music.youtube.com" or "youtu.be" or "youtube.com" or "www.youtube.com"
                => LinkMediaProvider.YouTube,
            "m.tiktok.com" or "tiktok.com" or "www.tiktok.com" or "vm.tiktok.com" or "vt.tiktok.com"
                => LinkMediaProvider.TikTok,
            "bilibili.com" or "m.bilibili.com" or "b23.tv" or "www.bilibili.com" => LinkMediaProvider.Bilibili,
            "xhslink.com" or "www.xhslink.com" or "xiaohongshu.com" or "www.xiaohongshu.com" => LinkMediaProvider.Xiaohongshu,
            "instagram.com" or "www.instagram.com" or "m.instagram.com" => LinkMediaProvider.Instagram,
            "www.vimeo.com" or "player.vimeo.com" or "vimeo.com" => LinkMediaProvider.Vimeo,
            _ => LinkMediaProvider.DirectHttps
        };
        return new LinkMediaClassification(normalized, provider);
    }

    private static Uri Normalize(Uri source)
    {
        if (!source.IsAbsoluteUri || !source.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            throw new ProcessingException("媒体链接必须使用 HTTPS。");
        if (!string.IsNullOrEmpty(source.UserInfo)) throw new ProcessingException("媒体链接不能包含账号、密码或登录凭据。");
        if (!source.IsDefaultPort && source.Port != 443) throw new ProcessingException("媒体链接仅允许 HTTPS 默认端口 443。");
        if (string.IsNullOrWhiteSpace(source.Host) || source.AbsoluteUri.Length > 4096)
            throw new ProcessingException("链接格式无效。");
        return new UriBuilder(source) { Scheme = Uri.UriSchemeHttps, Port = -1, Fragment = string.Empty }.Uri;
    }

    [GeneratedRegex(@"https://[^\s<>\""'，。；：！？）】》」』]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HttpsUrl();
}
