/*
 * Sends create, status and close requests to the obnora-payment cloud function through the
 * CloudBase gateway and turns each reply into a PaymentOrder. All three public calls go through
 * RequestAsync, which gets the auth context, posts a two-field JSON body with the access token and
 * reads the reply body with a 1 MiB limit. Non-success statuses are mapped by DecodeServerError. A
 * successful envelope must hold ok true and an order object, and a pending order is also checked
 * for expiry and for a WeChat Pay QR link.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using ObnoRa.Core.Models;

namespace ObnoRa.Core.Services;

public sealed class WeChatPaymentService
{
  private readonly IAuthContextProvider _authenticator;
  private readonly HttpClient _httpClient;
  private readonly CloudBaseAuthConfiguration _configuration;

  public WeChatPaymentService(
      IAuthContextProvider authenticator,
      HttpClient? httpClient = null,
      CloudBaseAuthConfiguration? configuration = null)
  {
    _authenticator = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
    // A client supplied by the caller is used unchanged; only the default one gets the 35-second
    // timeout.
    _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(35) };
    _configuration = configuration ?? CloudBaseAuthConfiguration.Production;
  }

  public Task<PaymentOrder> CreateOrderAsync(string planCode, CancellationToken cancellationToken = default) =>
      RequestAsync("create", "planCode", planCode, cancellationToken);

  public Task<PaymentOrder> StatusAsync(string orderId, CancellationToken cancellationToken = default) =>
      RequestAsync("status", "orderID", orderId, cancellationToken);

  public Task<PaymentOrder> CloseAsync(string orderId, CancellationToken cancellationToken = default) =>
      RequestAsync("close", "orderID", orderId, cancellationToken);

  private async Task<PaymentOrder> RequestAsync(
      string action, string field, string value, CancellationToken cancellationToken)
  {
    // Fetched again on every call rather than cached in this class.
    var context = await _authenticator.GetAuthenticatedContextAsync(cancellationToken).ConfigureAwait(false);
    using var request = CloudHttp.JsonRequest(HttpMethod.Post,
        CloudHttp.Endpoint(_configuration, "/v1/functions/obnora-payment"),
        new Dictionary<string, string> { ["action"] = action, [field] = value },
        context.AccessToken, null);
    using var response = await _httpClient.SendAsync(
        request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
    // Read before the status check so error bodies can be decoded too; 1_048_576 bytes is 1 MiB.
    var data = await CloudHttp.ReadBodyAsync(response, 1_048_576, cancellationToken).ConfigureAwait(false);

    if (!response.IsSuccessStatusCode)
      throw DecodeServerError(data, (int)response.StatusCode);

    var envelope = CloudHttp.DecodeEnvelope(data, "支付服务器返回了无法识别的数据。");
    // A missing or false ok, or an order that is not a JSON object, counts as a rejection, and the
    // envelope's own code and message take precedence over the defaults.
    if (envelope["ok"]?.GetValue<bool>() != true ||
        envelope["order"] is not JsonObject orderNode)
    {
      throw new CloudServiceException(
          CloudHttp.ErrorCode(envelope, "payment_rejected"),
          CloudHttp.ErrorMessage(envelope) ?? "微信支付服务没有创建订单，请稍后重试。");
    }

    PaymentOrder order;
    try
    {
      // A null result is turned into a JsonException so that it and malformed JSON both end in the
      // single invalid_response error.
      order = JsonSerializer.Deserialize<PaymentOrder>(orderNode, CloudHttp.CamelCaseJson)
          ?? throw new JsonException();
    }
    catch (JsonException cause)
    {
      throw new CloudServiceException("invalid_response", "支付服务器返回了无法识别的数据。", cause);
    }
    if (order.Status == PaymentOrderState.Pending)
    {
      // ExpiresAtMs is in Unix milliseconds; an order that expires at exactly the current instant
      // already counts as expired.
      if (DateTimeOffset.FromUnixTimeMilliseconds(order.ExpiresAtMs) <= DateTimeOffset.UtcNow)
        throw new CloudServiceException("order_expired", "支付二维码已过期，请重新生成。");
      // A null CodeUrl makes the comparison null, which is not true, so it fails the same way as a
      // wrong prefix.
      if (order.CodeUrl?.StartsWith("weixin://wxpay/", StringComparison.Ordinal) != true)
        throw new CloudServiceException("invalid_qr_code", "支付服务器没有返回有效的微信支付二维码。");
    }
    return order;
  }

  private static CloudServiceException DecodeServerError(byte[] data, int statusCode)
  {
    JsonObject? envelope = null;
    // An unreadable body is ignored so that the HTTP status alone can still produce an error.
    try { envelope = CloudHttp.DecodeEnvelope(data, "支付服务器返回了无法识别的数据。"); }
    catch (CloudServiceException) { }
    // Falls back to http_ plus the status, for example http_502, when the body gives no code.
    var code = envelope is null ? $"http_{statusCode}" : CloudHttp.ErrorCode(envelope, $"http_{statusCode}");
    var server = envelope is null ? null : CloudHttp.ErrorMessage(envelope);
    // Statuses 500–599 and 401, 403, 404 and 429 get fixed messages; any other status shows the
    // server's text only when it is not blank.
    var message = statusCode is >= 500 and <= 599
        ? "微信支付服务暂时不可用，请稍后再试。"
        : statusCode switch
        {
          401 or 403 => "登录状态已失效，请重新登录后再生成支付二维码。",
          404 => "微信支付服务尚未部署，请联系管理员完成服务配置。",
          429 => "支付请求过于频繁，请稍后再试。",
          _ => string.IsNullOrWhiteSpace(server) ? $"微信支付服务连接失败（HTTP {statusCode}）。" : server
        };
    return new CloudServiceException(code, message);
  }
}
