/*
 * Shared HTTP and JSON helpers for the cloud clients. JsonRequest builds an HTTPS-only JSON
 * request that can carry a bearer token and a device header. ReadBodyAsync reads the response
 * under a byte cap, and DecodeEnvelope turns those bytes into the JSON object that carries the
 * "ok" flag. The String, ErrorCode and ErrorMessage helpers then read fields from that object.
 * Callers use them in order: build, send, read with a limit, decode, inspect.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using ObnoRa.Core.Models;

namespace ObnoRa.Core.Services;

internal static class CloudHttp
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads; the static
    /// constructor adds a camelCase enum converter, so enum values serialize as strings rather than
    /// numbers.
    /// </summary>
    internal static readonly JsonSerializerOptions CamelCaseJson = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    static CloudHttp()
    {
        CamelCaseJson.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
    }

    public static HttpRequestMessage JsonRequest(HttpMethod method, Uri uri, object? body = null, string? accessToken = null, string? deviceId = null)
    {
        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new CloudServiceException("insecure_endpoint", "联网服务必须使用 HTTPS。");
        }
        var message = new HttpRequestMessage(method, uri);
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (!string.IsNullOrWhiteSpace(accessToken)) message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (!string.IsNullOrWhiteSpace(deviceId)) message.Headers.TryAddWithoutValidation("x-device-id", deviceId);
        if (body is not null) message.Content = new StringContent(JsonSerializer.Serialize(body, CamelCaseJson), Encoding.UTF8, "application/json");
        return message;
    }

    public static async Task<byte[]> ReadBodyAsync(HttpResponseMessage response, int maximumBytes, CancellationToken cancellationToken)
    {
        // ContentLength is null when the server sends no length header, so this early check only
        // rejects declared oversize bodies; the read loop enforces the cap on the bytes actually
        // received.
        var declaredLength = response.Content.Headers.ContentLength;
        if (declaredLength is > 0 && declaredLength.Value > maximumBytes) throw new CloudServiceException("response_too_large", "服务器响应超过安全大小限制。");

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // Initial capacity is at most 64 KiB, so a large cap does not preallocate that much memory
        // before any data arrives.
        using var output = new MemoryStream(Math.Min(maximumBytes, 64 * 1024));
        var buffer = new byte[32 * 1024];
        while (true)
        {
            int read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0) break;
            // The check runs before writing, so the buffer never exceeds maximumBytes; with a 14
            // MiB cap a body of exactly 14 MiB passes and one more byte throws.
            if (output.Length + read > maximumBytes) throw new CloudServiceException("response_too_large", "服务器响应超过安全大小限制。");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    public static JsonObject DecodeEnvelope(byte[] data, string invalidMessage)
    {
        try
        {
            // A top-level JSON array or scalar is treated like malformed JSON and ends up as
            // invalid_response.
            var root = JsonNode.Parse(data) as JsonObject ?? throw new JsonException();
            // Unwrapping order: an object with "ok" is returned as is; otherwise a nested object
            // under "result", then under "data"; otherwise a string under "resp_data" is parsed as
            // JSON a second time; if none match, the root is returned unchanged.
            if (root.ContainsKey("ok")) return root;

            // Some local adapters expose the cloud payload behind a generic result wrapper.
            foreach (var key in new[] { "result", "data" })
            {
                if (root[key] is JsonObject nested) return nested;
            }
            if (root["resp_data"] is JsonValue wrapped && wrapped.TryGetValue<string>(out var escaped))
            {
                return JsonNode.Parse(escaped) as JsonObject ?? throw new JsonException();
            }
            return root;
        }
        catch (JsonException exception)
        {
            throw new CloudServiceException("invalid_response", invalidMessage, exception);
        }
    }

    public static string? String(JsonObject value, string name) => value[name]?.GetValue<string>();
    /// <summary>
    /// The code prefers "error", then "code", then the caller's fallback; the message prefers
    /// "message", then "error_description", and is null when neither exists.
    /// </summary>
    public static string ErrorCode(JsonObject value, string fallback) => String(value, "error") ?? String(value, "code") ?? fallback;
    public static string? ErrorMessage(JsonObject value) => String(value, "message") ?? String(value, "error_description");

    /// <summary>
    /// A path starting with "/" replaces any path already on BaseUri, so "/v1/functions/..." always
    /// resolves from the host root.
    /// </summary>
    public static Uri Endpoint(CloudBaseAuthConfiguration configuration, string path) => new(configuration.BaseUri, path);
}
