/*
 * Asks a cloud function to generate an image from a text prompt, an optional JPEG reference, a
 * canvas ratio and a style, then downloads and checks the resulting PNG. GenerateAsync first
 * validates its input locally and then obtains an authenticated device context. It posts one JSON
 * request tagged with a fresh request ID and requires a success envelope holding a generation
 * object with an HTTPS image URL on an aliyuncs.com host. The image is then fetched with the same
 * HttpClient, whose timeout applies to each request separately. Failures become
 * CloudServiceException, and DecodeServerError turns HTTP statuses into user-facing messages.
 */
using System.Net.Http;
using System.Text.Json;
using ObnoRa.Core.Models;

namespace ObnoRa.Core.Services;

public sealed class WanImageGenerationService
{
    /// <summary>
    /// Matching is exact and ordinal, so a value such as "16:9 " with a trailing space is rejected.
    /// </summary>
    private static readonly HashSet<string> AllowedRatios = new(StringComparer.Ordinal)
    {
        "1:1", "4:3", "3:4", "3:2", "2:3", "5:4", "4:5",
        "16:9", "9:16", "2:1", "1:2", "21:9", "9:21"
    };
    /// <summary>
    /// Styles are fixed Chinese strings compared ordinally; no other spelling is accepted.
    /// </summary>
    private static readonly HashSet<string> AllowedStyles = new(StringComparer.Ordinal)
    {
        "自然", "简洁", "明快", "沉静"
    };
    /// <summary>
    /// The maximum number of bytes read from the image download before the PNG check.
    /// </summary>
    private const int MaximumImageBytes = 32 * 1024 * 1024;
    private const int MaximumPromptLength = 2_000;
    /// <summary>
    /// Prepended to the prompt only when a reference image is sent; its length is subtracted from
    /// the 2,000-character limit.
    /// </summary>
    private const string ReferencePromptPrefix =
        "必须以图1为主要视觉依据，优先保留图1中主体的身份、外观、轮廓、配色、构图和其他" +
        "可识别特征；只按以下用户要求进行生成或修改，不要忽略图1或换成无关主体。用户要求：";
    private readonly IAuthContextProvider _authenticator;
    private readonly HttpClient _httpClient;
    private readonly CloudBaseAuthConfiguration _configuration;

    public WanImageGenerationService(
        IAuthContextProvider authenticator,
        HttpClient? httpClient = null,
        CloudBaseAuthConfiguration? configuration = null)
    {
        _authenticator = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
        // The default client allows 150 seconds per request, which covers the generation call and,
        // separately, the download.
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(150) };
        _configuration = configuration ?? CloudBaseAuthConfiguration.Production;
    }

    /// <summary>
    /// Convenience overload that passes no reference image.
    /// </summary>
    public async Task<ImageGeneration> GenerateAsync(
        string prompt,
        string canvasRatio,
        string style,
        CancellationToken cancellationToken = default)
        => await GenerateAsync(prompt, canvasRatio, style, null, cancellationToken).ConfigureAwait(false);

    public async Task<ImageGeneration> GenerateAsync(
        string prompt,
        string canvasRatio,
        string style,
        byte[]? referenceImageJpeg,
        CancellationToken cancellationToken = default)
    {
        // Length is measured after trimming, so "  a  " becomes "a" with length 1 and is rejected.
        var normalizedPrompt = prompt.Trim();
        if (normalizedPrompt.Length is < 2 or > MaximumPromptLength ||
            !AllowedRatios.Contains(canvasRatio) ||
            !AllowedStyles.Contains(style))
        {
            throw new CloudServiceException("invalid_prompt", "请输入 2 至 2000 个字符的画面描述，并选择受支持的比例和风格。");
        }

        // An empty array counts as no reference. A non-empty one must be 4 bytes to 4 MiB and
        // start with the JPEG start-of-image marker FF D8 and end with the end-of-image marker FF
        // D9. The length test comes before the indexing, so a 2-byte array is rejected without an
        // index error.
        if (referenceImageJpeg is { Length: > 0 } &&
            (referenceImageJpeg.Length > 4 * 1024 * 1024 ||
             referenceImageJpeg.Length < 4 ||
             referenceImageJpeg[0] != 0xFF ||
             referenceImageJpeg[1] != 0xD8 ||
             referenceImageJpeg[^2] != 0xFF ||
             referenceImageJpeg[^1] != 0xD9))
        {
            throw new CloudServiceException("invalid_reference_image", "参考图不是有效且不超过 4 MB 的安全 JPEG。");
        }

        var requestPrompt = normalizedPrompt;
        if (referenceImageJpeg is { Length: > 0 })
        {
            // With a reference, the user's text may use only what the prefix leaves of 2,000
            // characters; the error message states that remaining count.
            if (normalizedPrompt.Length >
                MaximumPromptLength - ReferencePromptPrefix.Length)
            {
                throw new CloudServiceException(
                    "invalid_prompt",
                    $"添加参考图时，画面描述最多可输入 {MaximumPromptLength - ReferencePromptPrefix.Length} 个字符。");
            }

            requestPrompt = ReferencePromptPrefix + normalizedPrompt;
        }

        var auth = await _authenticator.GetAuthenticatedContextAsync(cancellationToken).ConfigureAwait(false);
        // The same ID is sent to the server and returned in the result, so a caller can match the
        // two.
        var requestId = Guid.NewGuid();
        // The access token travels both in the body and to JsonRequest; without a reference image,
        // referenceImageDataURI is set to null.
        var body = new Dictionary<string, object?>
        {
            ["requestID"] = requestId.ToString("D").ToLowerInvariant(),
            ["deviceID"] = auth.DeviceId,
            ["deviceName"] = auth.DeviceName,
            ["accessToken"] = auth.AccessToken,
            ["prompt"] = requestPrompt,
            ["canvasRatio"] = canvasRatio,
            ["style"] = style,
            ["referenceImageDataURI"] = referenceImageJpeg is { Length: > 0 }
                ? "data:image/jpeg;base64," + Convert.ToBase64String(referenceImageJpeg)
                : null
        };
        using var request = CloudHttp.JsonRequest(
            HttpMethod.Post,
            CloudHttp.Endpoint(_configuration, "/v1/functions/obnora-image-generation"),
            body,
            auth.AccessToken);
        using var response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        // The reply is read with a 2 MiB limit; it holds only metadata and an image URL, not the
        // image bytes.
        var data = await CloudHttp.ReadBodyAsync(response, 2 * 1024 * 1024, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Error statuses skip the envelope checks below; DecodeServerError builds the
            // exception from the status and whatever body it can parse.
            throw DecodeServerError(data, (int)response.StatusCode);
        }

        var payload = CloudHttp.DecodeEnvelope(data, "图像生成服务器返回了无法识别的数据。");
        // The ok flag must be true and generation must be an object; otherwise the server's code
        // is used, defaulting to generation_rejected.
        if (payload["ok"]?.GetValue<bool>() != true ||
            payload["generation"] is not System.Text.Json.Nodes.JsonObject generation)
        {
            throw new CloudServiceException(
                CloudHttp.ErrorCode(payload, "generation_rejected"),
                CloudHttp.ErrorMessage(payload) ?? "图像生成任务未能开始，请稍后重试。");
        }

        // The URL must be absolute, use https and have a host ending in ".aliyuncs.com" in any
        // letter case; a bare "aliyuncs.com" host fails because the leading dot is required.
        if (!Uri.TryCreate(CloudHttp.String(generation, "imageURL"), UriKind.Absolute, out var imageUri) ||
            imageUri.Scheme != Uri.UriSchemeHttps ||
            !imageUri.Host.EndsWith(".aliyuncs.com", StringComparison.OrdinalIgnoreCase))
        {
            throw new CloudServiceException("invalid_image_url", "图像生成服务器没有返回安全的图片地址。");
        }

        // The image is downloaded before expiresAtMs is read, so a reply missing that field still
        // fails after the download.
        var imageData = await DownloadImageAsync(imageUri, cancellationToken).ConfigureAwait(false);
        // expiresAtMs is required and is read as Unix milliseconds for the returned expiry time.
        var expiresAtMilliseconds = (generation["expiresAtMs"]
            ?? throw new CloudServiceException("invalid_response", "图像生成服务器返回了无法识别的数据。"))
            .GetValue<long>();
        // size and quotaRemaining are optional: a missing size becomes an empty string and a
        // missing quota becomes null.
        var responseSize = CloudHttp.String(generation, "size") ?? "";
        int? quotaRemaining = payload["quotaRemaining"]?.GetValue<int?>();
        return new ImageGeneration(
            requestId,
            imageData,
            responseSize,
            DateTimeOffset.FromUnixTimeMilliseconds(expiresAtMilliseconds),
            quotaRemaining);
    }

    private async Task<byte[]> DownloadImageAsync(Uri uri, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // The Accept header asks for PNG first and other image types at lower priority; only PNG
        // passes the check below.
        request.Headers.TryAddWithoutValidation("Accept", "image/png,image/*;q=0.8");
        using var response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new CloudServiceException($"image_download_{(int)response.StatusCode}", "生成成功，但下载图片失败，请重新生成。");
        }

        var data = await CloudHttp.ReadBodyAsync(response, MaximumImageBytes, cancellationToken).ConfigureAwait(false);
        byte[] pngHeader = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
        // The body must begin with the standard 8-byte PNG signature; shorter bodies are rejected
        // before comparing.
        if (data.Length < pngHeader.Length || !data.AsSpan(0, pngHeader.Length).SequenceEqual(pngHeader))
        {
            throw new CloudServiceException("invalid_image_data", "生成结果不是有效的 PNG 图片。");
        }

        return data;
    }

    /// <summary>
    /// The envelope is parsed only to recover a code and message; if it cannot be parsed, the code
    /// falls back to http_{status}. For 401, 403, 404 and 5xx, fixed text replaces any server
    /// message; for example, 503 always yields the unavailable text. For 429 and other statuses,
    /// the server message is preferred.
    /// </summary>
    private static CloudServiceException DecodeServerError(byte[] data, int statusCode)
    {
        System.Text.Json.Nodes.JsonObject? root = null;
        try
        {
            root = CloudHttp.DecodeEnvelope(data, "图像生成服务器返回了无法识别的数据。");
        }
        catch (CloudServiceException)
        {
            // Fall back to the HTTP status alone.
        }

        var code = root is null ? $"http_{statusCode}" : CloudHttp.ErrorCode(root, $"http_{statusCode}");
        var message = root is null ? null : CloudHttp.ErrorMessage(root);
        var mapped = statusCode switch
        {
            401 => "登录状态已失效，请重新登录后再生成图片。",
            403 => "当前会员或设备无权使用图像生成服务。",
            429 => message ?? "今天的生成额度已用完，请明天再试。",
            404 => "图像生成服务尚未部署，请联系管理员完成配置。",
            >= 500 and <= 599 => "图像生成服务暂时不可用，请稍后重试。",
            _ => message ?? $"图像生成服务连接失败（HTTP {statusCode}）。"
        };
        return new CloudServiceException(code, mapped);
    }
}
