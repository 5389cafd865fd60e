/*
 * Client for a cloud media function that makes ID photos from a local portrait and resolves
 * short-video share links to HTTPS media URLs. Each public call starts a body with CreateBaseBody,
 * fills in its own fields and passes it to CallAsync. CallAsync adds the device details and token
 * from the auth provider, posts the body and decodes the envelope, throwing CloudServiceException
 * when the HTTP status or the "ok" flag signals failure. Before upload, PrepareImageData shrinks
 * the portrait and re-encodes it as JPEG under 5 MiB. NormalizePng checks the returned image and
 * re-encodes it as 8-bit PNG.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using ImageMagick;
using ObnoRa.Core.Models;

namespace ObnoRa.Core.Services;

public sealed class CloudMediaToolsService
{
    /// <summary>
    /// The upload cap applies to the JPEG bytes before Base64 encoding; the response cap bounds
    /// both the raw HTTP body and the decoded result image.
    /// </summary>
    private const int MaximumUploadBytes = 5 * 1024 * 1024;
    private const int MaximumResponseBytes = 14 * 1024 * 1024;
    private readonly IAuthContextProvider _authenticator;
    private readonly HttpClient _httpClient;
    private readonly CloudBaseAuthConfiguration _configuration;

    public CloudMediaToolsService(IAuthContextProvider authenticator, HttpClient? httpClient = null, CloudBaseAuthConfiguration? configuration = null)
    {
        _authenticator = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
        // The 110-second timeout applies only to a client created here; an injected HttpClient
        // keeps its own settings.
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(110) };
        _configuration = configuration ?? CloudBaseAuthConfiguration.Production;
    }

    public async Task<IdPhotoGeneration> CreateIdPhotoAsync(string inputPath, IdPhotoOptions options, CancellationToken cancellationToken = default)
    {
        // Magick decoding and resizing is CPU-bound, so it runs on the thread pool; the token only
        // prevents the work from starting, not a resize already under way.
        var imageData = await Task.Run(() => PrepareImageData(inputPath), cancellationToken).ConfigureAwait(false);
        bool hasBackground = options.OutputMode == IdPhotoOutputMode.Background;
        var requestId = Guid.NewGuid();
        // Background mode uses createIDPhoto and sends a color and render style; any other output
        // mode uses createTransparentIDPhoto and sends null for both.
        var body = CreateBaseBody(hasBackground ? "createIDPhoto" : "createTransparentIDPhoto", requestId);
        body["imageBase64"] = Convert.ToBase64String(imageData);
        body["specID"] = options.Spec.Id;
        body["backgroundColor"] = hasBackground ? BackgroundColor(options.Background) : null;
        body["render"] = hasBackground ? (int)options.RenderStyle : null;
        body["dpi"] = options.Dpi;
        body["hd"] = options.UseHd;
        body["beauty"] = options.UseBeauty;

        var root = await CallAsync(body, cancellationToken).ConfigureAwait(false);
        // The response must carry result.imageBase64 as a string; a missing result or image
        // becomes invalid_result_image.
        if (root["result"] is not JsonObject result || CloudHttp.String(result, "imageBase64") is not { } base64)
        {
            throw new CloudServiceException("invalid_result_image", "证件照服务没有返回有效的 PNG 或 JPEG 图片。");
        }

        byte[] resultBytes;
        try { resultBytes = Convert.FromBase64String(base64); }
        catch (FormatException exception) { throw new CloudServiceException("invalid_result_image", "证件照服务没有返回有效的 PNG 或 JPEG 图片。", exception); }
        var normalizedPng = NormalizePng(resultBytes);
        // Values from the server take priority; when they are absent the spec's own size and title
        // are used, e.g. a 295 by 413 spec gives "295×413".
        var pixelSize = CloudHttp.String(result, "pixelSize") ?? $"{options.Spec.PixelWidth}×{options.Spec.PixelHeight}";
        var specTitle = CloudHttp.String(result, "specTitle") ?? options.Spec.Title;
        // quotaRemaining is read from the root envelope, not from result, and stays null when the
        // server omits it.
        int? quotaRemaining = root["quotaRemaining"]?.GetValue<int?>();
        return new IdPhotoGeneration(requestId, normalizedPng, pixelSize, specTitle, quotaRemaining);
    }

    public async Task<ResolvedMedia> ResolveShareLinkAsync(Uri shareUrl, CancellationToken cancellationToken = default)
    {
        // The link is validated locally before authentication, so a bad link fails without a
        // network call.
        ValidateShareUrl(shareUrl);
        var requestId = Guid.NewGuid();
        var body = CreateBaseBody("resolveShareLink", requestId);
        body["shareURL"] = shareUrl.AbsoluteUri;
        var root = await CallAsync(body, cancellationToken).ConfigureAwait(false);
        if (root["result"] is not JsonObject result || result["mediaURLs"] is not JsonArray remoteUrls)
        {
            throw new CloudServiceException("invalid_response", "水铭印云端媒体服务返回了无法识别的数据。");
        }

        var urls = new List<Uri>();
        foreach (var remote in remoteUrls)
        {
            if (Uri.TryCreate(remote?.GetValue<string>(), UriKind.Absolute, out var uri) && IsSafeHttps(uri)) urls.Add(uri);
        }
        // Only an empty list after filtering fails: three returned URLs with one plain http entry
        // yield the other two.
        if (urls.Count == 0) throw new CloudServiceException("invalid_response", "云端服务没有返回可验证的 HTTPS 媒体地址。");

        // A missing or non-HTTPS cover becomes null instead of failing the call; a blank title
        // likewise becomes null.
        Uri? cover = Uri.TryCreate(CloudHttp.String(result, "coverURL"), UriKind.Absolute, out var parsedCover) && IsSafeHttps(parsedCover) ? parsedCover : null;
        var title = CloudHttp.String(result, "title")?.Trim();
        int? quotaRemaining = root["quotaRemaining"]?.GetValue<int?>();
        return new ResolvedMedia(requestId, urls, string.IsNullOrWhiteSpace(title) ? null : title, cover, quotaRemaining);
    }

    /// <summary>
    /// Every key is present, with null for fields unused by the action, so the serialized body
    /// always has the same set of fields. The requestID is the GUID in hyphenated "D" form, and the
    /// same Guid is returned in the result record.
    /// </summary>
    private Dictionary<string, object?> CreateBaseBody(string action, Guid requestId) => new()
    {
        ["action"] = action,
        ["requestID"] = requestId.ToString("D").ToLowerInvariant(),
        ["deviceID"] = string.Empty,
        ["deviceName"] = string.Empty,
        ["accessToken"] = string.Empty,
        ["shareURL"] = null,
        ["imageBase64"] = null,
        ["specID"] = null,
        ["backgroundColor"] = null,
        ["render"] = null,
        ["dpi"] = null,
        ["hd"] = null,
        ["beauty"] = null
    };

    private async Task<JsonObject> CallAsync(Dictionary<string, object?> body, CancellationToken cancellationToken)
    {
        // Auth is fetched on every call, and its device id, name and token overwrite the empty
        // placeholders; the token is sent both in the body and as the bearer header.
        var auth = await _authenticator.GetAuthenticatedContextAsync(cancellationToken).ConfigureAwait(false);
        body["deviceID"] = auth.DeviceId;
        body["deviceName"] = auth.DeviceName;
        body["accessToken"] = auth.AccessToken;
        using var request = CloudHttp.JsonRequest(HttpMethod.Post, CloudHttp.Endpoint(_configuration, "/v1/functions/obnora-media-tools"), body, auth.AccessToken);
        // ResponseHeadersRead hands over the stream once the headers arrive, so ReadBodyAsync can
        // enforce the size cap while reading instead of after the whole body is buffered.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        var data = await CloudHttp.ReadBodyAsync(response, MaximumResponseBytes, cancellationToken).ConfigureAwait(false);
        // Status is checked before envelope parsing, so a non-JSON error page still produces an
        // http_ code through DecodeServerError.
        if (!response.IsSuccessStatusCode) throw DecodeServerError(data, (int)response.StatusCode);
        var root = CloudHttp.DecodeEnvelope(data, "水铭印云端媒体服务返回了无法识别的数据。");
        // A missing "ok" counts as failure just like false; the code defaults to media_rejected,
        // and invalid_action gets a fixed message asking the user to deploy the latest cloud
        // function.
        if (root["ok"]?.GetValue<bool>() is not true)
        {
            var code = CloudHttp.ErrorCode(root, "media_rejected");
            var description = code == "invalid_action"
                ? "CloudBase 中的 obnora-media-tools 仍是旧版本，请部署最新云函数。"
                : CloudHttp.ErrorMessage(root) ?? "云端媒体任务未能完成，请稍后重试。";
            throw new CloudServiceException(code, description);
        }
        return root;
    }

    private static byte[] PrepareImageData(string inputPath)
    {
        // A missing file reports the same invalid_input_image error as an unreadable one.
        if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
            throw new CloudServiceException("invalid_input_image", "无法读取这张人像照片，请改用有效的 JPEG、PNG 或 HEIC 图片。");

        try
        {
            using var image = new MagickImage(inputPath);
            // AutoOrient applies EXIF rotation first, so the size checks and scaling work on the
            // displayed width and height.
            image.AutoOrient();
            // Rejects a zero side, a side over 30,000, or more than 180 million pixels; the
            // product is computed as long.
            if (image.Width is 0 or > 30_000 || image.Height is 0 or > 30_000 || (long)image.Width * image.Height > 180_000_000L)
                throw new CloudServiceException("input_image_too_large", "人像照片尺寸过大，请先缩小后再制作证件照。");

            const uint maximumUploadDimension = 2400;
            if (Math.Max(image.Width, image.Height) > maximumUploadDimension)
            {
                // The longest side is scaled to 2400 and the other in proportion, e.g. 4000×3000
                // gives scale 0.6 and 2400×1800; Math.Max(1, …) keeps a very thin image from
                // rounding a side to zero.
                double scale = maximumUploadDimension / (double)Math.Max(image.Width, image.Height);
                image.Resize(
                    checked((uint)Math.Max(1, Math.Round(image.Width * scale))),
                    checked((uint)Math.Max(1, Math.Round(image.Height * scale))),
                    FilterType.Lanczos);
            }

            image.ColorSpace = ColorSpace.sRGB;
            // JPEG has no alpha channel, so transparent areas are flattened onto white.
            if (image.HasAlpha)
            {
                image.BackgroundColor = MagickColors.White;
                image.Alpha(AlphaOption.Remove);
            }
            image.Format = MagickFormat.Jpeg;
            // Strip removes embedded profiles and metadata such as EXIF before encoding.
            image.Strip();
            // Qualities are tried from high to low, and the first encoding within 5 MiB is
            // returned; if quality 56 is still too large, the image is rejected.
            foreach (uint quality in new uint[] { 92, 82, 70, 56 })
            {
                image.Quality = quality;
                var encoded = image.ToByteArray();
                if (encoded.Length <= MaximumUploadBytes) return encoded;
            }
            throw new CloudServiceException("input_image_too_large", "人像照片尺寸过大，请先缩小后再制作证件照。");
        }
        catch (CloudServiceException) { throw; }
        catch (MagickException exception)
        {
            throw new CloudServiceException("invalid_input_image", "无法读取这张人像照片，请改用有效的 JPEG、PNG 或 HEIC 图片。", exception);
        }
    }

    private static byte[] NormalizePng(byte[] data)
    {
        // The response cap is applied again to the decoded bytes, and empty data is rejected
        // before Magick reads it.
        if (data.Length == 0 || data.Length > MaximumResponseBytes)
            throw new CloudServiceException("invalid_result_image", "证件照服务没有返回有效图片。");
        try
        {
            using var frames = new MagickImageCollection(data);
            // Reading the data as a collection lets multi-frame results, such as animations, be
            // rejected; exactly one frame is required.
            if (frames.Count != 1) throw new CloudServiceException("invalid_result_image", "证件照服务没有返回有效的单帧图片。");
            using var image = new MagickImage(frames[0]);
            // The output limit here is 12,000 per side, tighter than the 30,000 allowed on input.
            if (image.Width is 0 or > 12_000 || image.Height is 0 or > 12_000)
                throw new CloudServiceException("invalid_result_image", "证件照服务返回的图片尺寸无效。");
            image.Format = MagickFormat.Png;
            // Depth 8 forces 8 bits per channel whatever the decoded depth, so every result leaves
            // as 8-bit PNG whether the server sent PNG or JPEG.
            image.Depth = 8;
            return image.ToByteArray();
        }
        catch (CloudServiceException) { throw; }
        catch (MagickException exception)
        {
            throw new CloudServiceException("invalid_result_image", "证件照服务没有返回有效的 PNG 或 JPEG 图片。", exception);
        }
    }

    /// <summary>
    /// Maps each background choice to the hex color sent to the server; an enum value without a
    /// case throws ArgumentOutOfRangeException.
    /// </summary>
    private static string BackgroundColor(IdPhotoBackground background) => background switch
    {
        IdPhotoBackground.White => "#FFFFFF",
        IdPhotoBackground.Blue => "#438CED",
        IdPhotoBackground.Red => "#D83A3A",
        IdPhotoBackground.LightGray => "#F2F3F5",
        _ => throw new ArgumentOutOfRangeException(nameof(background))
    };

    private static void ValidateShareUrl(Uri value)
    {
        // Requires an absolute HTTPS URI with a host and no user info, at most 2048 characters in
        // absolute form.
        if (!value.IsAbsoluteUri || !IsSafeHttps(value) || value.AbsoluteUri.Length > 2048)
            throw new CloudServiceException("invalid_share_url", "请粘贴有效的短视频平台 HTTPS 分享链接。");
    }

    private static bool IsSafeHttps(Uri value) => value.Scheme == Uri.UriSchemeHttps
        && string.IsNullOrEmpty(value.UserInfo)
        && !string.IsNullOrWhiteSpace(value.Host);

    /// <summary>
    /// The error body is parsed on a best-effort basis; if it is not valid JSON, the code falls
    /// back to http_&lt;status&gt;, e.g. http_502.
    /// </summary>
    private static CloudServiceException DecodeServerError(byte[] data, int statusCode)
    {
        JsonObject? root = null;
        try { root = CloudHttp.DecodeEnvelope(data, "水铭印云端媒体服务返回了无法识别的数据。"); }
        catch (CloudServiceException) { }
        string code = root is null ? $"http_{statusCode}" : CloudHttp.ErrorCode(root, $"http_{statusCode}");
        string? serverMessage = root is null ? null : CloudHttp.ErrorMessage(root);
        // For 401, 404 and 413 a fixed local message replaces anything the server said; for other
        // statuses the server message is shown when present.
        string message = statusCode switch
        {
            401 => "登录状态已失效，请重新登录后再使用。",
            403 => serverMessage ?? "当前会员或设备无权使用云端媒体服务。",
            404 => "云端媒体服务尚未部署，请先完成 CloudBase 配置。",
            413 => "人像照片过大，请更换较小的图片。",
            429 => serverMessage ?? "今天的云端处理额度已用完，请明天再试。",
            >= 500 and <= 599 => serverMessage ?? "云端媒体服务暂时不可用，请稍后重试。",
            _ => serverMessage ?? "云端媒体请求失败，请稍后重试。"
        };
        return new CloudServiceException(code, message);
    }
}
