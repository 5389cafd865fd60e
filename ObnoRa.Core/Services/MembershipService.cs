/*
 * Calls a remote membership procedure for the signed-in device and turns its reply into a
 * MembershipSnapshot. The three public methods differ only in the action string and the optional
 * target device key they hand to one shared request routine. That routine gets an authenticated
 * context and posts a JSON body with the device identity and access token. It reads the reply with
 * a 1 MiB limit and accepts only an envelope whose ok is true and whose status is an object. HTTP
 * failures, rejected envelopes and undecodable snapshots all end as CloudServiceException with
 * user-facing messages.
 */
using System.Net.Http;
using System.Text.Json;
using ObnoRa.Core.Models;

namespace ObnoRa.Core.Services;

public sealed class MembershipService
{
    private readonly IAuthContextProvider _authenticator;
    private readonly HttpClient _httpClient;
    private readonly CloudBaseAuthConfiguration _configuration;

    public MembershipService(
        IAuthContextProvider authenticator,
        HttpClient? httpClient = null,
        CloudBaseAuthConfiguration? configuration = null)
    {
        _authenticator = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
        // When no client is injected, each service instance builds its own client with a 30-second
        // timeout per request.
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _configuration = configuration ?? CloudBaseAuthConfiguration.Production;
    }

    public Task<MembershipSnapshot> StatusAsync(CancellationToken cancellationToken = default)
        => RequestAsync("status", null, cancellationToken);

    public Task<MembershipSnapshot> StartTrialIfNeededAsync(CancellationToken cancellationToken = default)
        => RequestAsync("start_trial", null, cancellationToken);

    /// <summary>
    /// A blank deviceKey is dropped before sending, so the request then carries the revoke action
    /// without any target key.
    /// </summary>
    public Task<MembershipSnapshot> RevokeDeviceAsync(string deviceKey, CancellationToken cancellationToken = default)
        => RequestAsync("revoke_device", deviceKey, cancellationToken);

    private async Task<MembershipSnapshot> RequestAsync(
        string action,
        string? targetDeviceKey,
        CancellationToken cancellationToken)
    {
        var auth = await _authenticator.GetAuthenticatedContextAsync(cancellationToken).ConfigureAwait(false);
        var body = new Dictionary<string, object?>
        {
            ["p_action"] = action,
            ["p_device_id"] = auth.DeviceId,
            ["p_device_name"] = auth.DeviceName
        };
        // Only a non-blank key adds p_target_device_key; status and trial requests pass null and
        // never send the field.
        if (!string.IsNullOrWhiteSpace(targetDeviceKey))
        {
            body["p_target_device_key"] = targetDeviceKey;
        }

        using var request = CloudHttp.JsonRequest(
            HttpMethod.Post,
            CloudHttp.Endpoint(_configuration, "/v1/rdb/rest/rpc/obnora_membership"),
            body,
            auth.AccessToken);
        // Only the headers are awaited here; the body is read next under an explicit size limit
        // instead of being buffered by the client.
        using var response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        var data = await CloudHttp.ReadBodyAsync(response, 1024 * 1024, cancellationToken).ConfigureAwait(false);
        // The body is read before this check, but a failed status produces an error built from the
        // status code alone, e.g. 502 gives code http_502.
        if (!response.IsSuccessStatusCode)
        {
            throw new CloudServiceException(
                $"http_{(int)response.StatusCode}",
                $"会员服务连接失败（HTTP {(int)response.StatusCode}）。");
        }

        var envelope = CloudHttp.DecodeEnvelope(data, "会员服务器返回了无法识别的数据。");
        // Both conditions must hold: an envelope like {"ok":true} without a status object is
        // rejected too, using the server's error code or invalid_response.
        if (envelope["ok"]?.GetValue<bool>() != true ||
            envelope["status"] is not System.Text.Json.Nodes.JsonObject status)
        {
            var code = CloudHttp.ErrorCode(envelope, "invalid_response");
            throw MapError(code, CloudHttp.ErrorMessage(envelope));
        }

        try
        {
            // A null result is turned into JsonException so that it reaches the same catch and
            // yields invalid_response.
            return JsonSerializer.Deserialize<MembershipSnapshot>(
                status,
                CloudHttp.CamelCaseJson) ?? throw new JsonException();
        }
        catch (JsonException exception)
        {
            throw new CloudServiceException(
                "invalid_response",
                "会员服务器返回了无法识别的数据。",
                exception);
        }
    }

    /// <summary>
    /// Known codes are accepted in both camelCase and snake_case and get fixed messages; any other
    /// code is kept, with the server message or a generic fallback.
    /// </summary>
    private static CloudServiceException MapError(string code, string? message)
        => code switch
        {
            "not_authenticated" => new(code, "请先注册或登录水铭印账户。"),
            "deviceLimit" or "device_limit" => new(code, "该手机号已经绑定 3 台设备。请在会员中心解除一台旧设备后重试。"),
            "trialExpired" or "trial_expired" => new(code, "一次性的 1 小时免费体验已经结束，请开通会员后继续使用。"),
            "trial_unavailable" or "trialUnavailable" => new(code, "这台设备已经领取过免费体验，不能通过更换手机号重复领取。"),
            _ => new(code, message ?? "会员服务暂时不可用，请稍后重试。")
        };
}
