// Stand-in of the CloudBase gateway (sign-in, membership, WeChat payment, ID photo, share-link
// resolving, image generation), which cannot be reached from here. It is handed to the library's
// clients as the HttpClient's handler and keeps its state in memory. No SMS is sent, no payment is
// taken and no AI runs: codes are read by the test, orders are marked paid by the test, ID photos
// are cut from a flat backdrop by colour, and generated images are drawn locally.
// Billing answers unpaid: no trial and no premium unless the test's own call sets them.
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ImageMagick;
using ObnoRa.Core.Models;

namespace CloudBaseGateway;

public sealed class CloudBaseGatewayStub : HttpMessageHandler
{
    private const int MaxDevices = 3;
    private readonly object _gate = new();
    private readonly Dictionary<string, User> _usersByPhone = [];
    private readonly Dictionary<string, (string Phone, string Code)> _challenges = [];
    private readonly Dictionary<string, string> _lastCodeByPhone = [];
    private readonly Dictionary<string, string> _verificationTokens = [];
    private readonly Dictionary<string, (User User, DateTimeOffset Expires)> _accessTokens = [];
    private readonly Dictionary<string, User> _refreshTokens = [];
    private readonly Dictionary<string, Order> _orders = [];
    private readonly Dictionary<string, (Uri Media, string? Title)> _shareLinks = [];
    private readonly Dictionary<string, byte[]> _generatedImages = [];

    /// <summary>Lifetime of the access tokens issued from now on.</summary>
    public int AccessTokenLifetimeSeconds { get; set; } = 7200;

    public HttpClient CreateClient() => new(this, disposeHandler: false);

    // ---- Calls only a test makes ----

    /// <summary>The last code "sent by SMS" to this phone ("+86 138…" form).</summary>
    public string LastCodeSentTo(string phone)
    {
        lock (_gate) return _lastCodeByPhone[phone];
    }

    public void OfferTrial(string phone) { lock (_gate) _usersByPhone[phone].TrialOffered = true; }

    public void GrantPremium(string phone, DateTimeOffset until) { lock (_gate) _usersByPhone[phone].PremiumUntil = until; }

    /// <summary>Marks an order paid, as the payment notice would, and extends the membership.</summary>
    public void MarkOrderPaid(string orderId)
    {
        lock (_gate)
        {
            var order = _orders[orderId];
            var now = DateTimeOffset.UtcNow;
            order.Status = "paid";
            order.PaidAt = now;
            var from = order.User.PremiumUntil > now ? order.User.PremiumUntil.Value : now;
            order.User.PremiumUntil = from.AddMonths(MembershipPlan.All.Single(plan => plan.ServerCode == order.PlanCode).Months);
        }
    }

    public void ExpireOrder(string orderId) { lock (_gate) _orders[orderId].ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1); }

    /// <summary>Every access token issued so far stops working, as after its expiry.</summary>
    public void ExpireAccessTokens() { lock (_gate) _accessTokens.Clear(); }

    public void RegisterShareLink(Uri shareUrl, Uri mediaUrl, string? title = null)
    {
        lock (_gate) _shareLinks[shareUrl.AbsoluteUri] = (mediaUrl, title);
    }

    // ---- The gateway ----

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? null : JsonNode.Parse(await request.Content.ReadAsStringAsync(cancellationToken)) as JsonObject;
        lock (_gate)
        {
            string path = request.RequestUri!.AbsolutePath;
            // Generated images live only in this handler's memory and are answered here for a GET
            // on the exact URL that GenerateImage made up. So only an HttpClient from CreateClient
            // can download them, and the storage host named in that URL is never contacted, unlike
            // a real upload, which any client could fetch.
            if (request.Method == HttpMethod.Get && _generatedImages.TryGetValue(request.RequestUri.AbsoluteUri, out var png))
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(png) { Headers = { ContentType = new("image/png") } } };
            body ??= [];
            try
            {
                return (request.Method.Method, path) switch
                {
                    ("POST", "/auth/v1/verification") => SendCode(body),
                    ("POST", "/auth/v1/verification/verify") => VerifyCode(body),
                    ("POST", "/auth/v1/signup") => SignUp(body),
                    ("POST", "/auth/v1/signin") => SignIn(body),
                    ("POST", "/auth/v1/token") => Refresh(body),
                    ("POST", "/auth/v1/reset") => Reset(body),
                    ("GET", "/auth/v1/user/me") => Json(Profile(Authenticate(request))),
                    ("POST", "/auth/v1/user/signout") => SignOut(request),
                    ("POST", "/auth/v1/user/reauthenticate") => Reauthenticate(Authenticate(request)),
                    ("PATCH", "/auth/v1/user/password") => ChangePassword(Authenticate(request), body),
                    ("DELETE", "/auth/v1/user/me") => DeleteAccount(request),
                    ("POST", "/v1/rdb/rest/rpc/obnora_membership") => Membership(Authenticate(request), body),
                    ("POST", "/v1/functions/obnora-payment") => Payment(Authenticate(request), body),
                    ("POST", "/v1/functions/obnora-media-tools") => MediaTools(Authenticate(request), body),
                    ("POST", "/v1/functions/obnora-image-generation") => GenerateImage(Authenticate(request), body),
                    _ => Error(HttpStatusCode.NotFound, "not_found", "no such endpoint")
                };
            }
            catch (GatewayError error)
            {
                return Error(error.Status, error.Code, error.Detail);
            }
        }
    }

    private HttpResponseMessage SendCode(JsonObject body)
    {
        string phone = Text(body, "phone_number");
        bool isUser = _usersByPhone.ContainsKey(phone);
        if (Text(body, "target") == "USER" && !isUser) throw new GatewayError(HttpStatusCode.NotFound, "user_not_found");
        string id = Guid.NewGuid().ToString("N");
        _challenges[id] = (phone, _lastCodeByPhone[phone] = Random.Shared.Next(0, 1_000_000).ToString("D6"));
        return Json(new { verification_id = id, expires_in = 600, is_user = isUser });
    }

    private HttpResponseMessage VerifyCode(JsonObject body)
    {
        if (!_challenges.Remove(Text(body, "verification_id"), out var challenge) || challenge.Code != Text(body, "verification_code"))
            throw new GatewayError(HttpStatusCode.BadRequest, "invalid_verification_code");
        string token = Guid.NewGuid().ToString("N");
        _verificationTokens[token] = challenge.Phone;
        return Json(new { verification_token = token });
    }

    private string ConsumeVerificationToken(JsonObject body) =>
        _verificationTokens.Remove(Text(body, "verification_token"), out var phone)
            ? phone
            : throw new GatewayError(HttpStatusCode.BadRequest, "invalid_verification_code");

    private HttpResponseMessage SignUp(JsonObject body)
    {
        string phone = ConsumeVerificationToken(body);
        if (phone != Text(body, "phone_number")) throw new GatewayError(HttpStatusCode.BadRequest, "invalid_verification_code");
        if (_usersByPhone.ContainsKey(phone)) throw new GatewayError(HttpStatusCode.BadRequest, "user_already_exists");
        var user = new User(Guid.NewGuid().ToString("N"), phone, Text(body, "username"), Text(body, "password"));
        _usersByPhone[phone] = user;
        return Tokens(user);
    }

    private HttpResponseMessage SignIn(JsonObject body)
    {
        if (body.ContainsKey("verification_token"))
        {
            string phone = ConsumeVerificationToken(body);
            return Tokens(_usersByPhone.GetValueOrDefault(phone) ?? throw new GatewayError(HttpStatusCode.NotFound, "user_not_found"));
        }
        var user = _usersByPhone.Values.FirstOrDefault(candidate => candidate.Username == Text(body, "username"))
            ?? throw new GatewayError(HttpStatusCode.NotFound, "user_not_found");
        if (user.Password != Text(body, "password")) throw new GatewayError(HttpStatusCode.BadRequest, "invalid_password");
        return Tokens(user);
    }

    private HttpResponseMessage Refresh(JsonObject body) =>
        Text(body, "grant_type") == "refresh_token" && _refreshTokens.Remove(Text(body, "refresh_token"), out var user)
            ? Tokens(user)
            : throw new GatewayError(HttpStatusCode.BadRequest, "invalid_grant");

    private HttpResponseMessage Reset(JsonObject body)
    {
        string phone = ConsumeVerificationToken(body);
        var user = _usersByPhone.GetValueOrDefault(phone) ?? throw new GatewayError(HttpStatusCode.NotFound, "user_not_found");
        user.Password = Text(body, "new_password");
        return Json(new { });
    }

    private HttpResponseMessage SignOut(HttpRequestMessage request)
    {
        var user = Authenticate(request);
        _accessTokens.Remove(request.Headers.Authorization!.Parameter!);
        EndRefreshTokens(user);
        return Json(new { });
    }

    private HttpResponseMessage Reauthenticate(User user)
    {
        user.SensitiveCode = _lastCodeByPhone[user.Phone] = Random.Shared.Next(0, 1_000_000).ToString("D6");
        return Json(new { });
    }

    private void RequireSensitiveCode(User user, string? code)
    {
        if (user.SensitiveCode is null || user.SensitiveCode != code) throw new GatewayError(HttpStatusCode.BadRequest, "invalid_verification_code");
        user.SensitiveCode = null;
    }

    private HttpResponseMessage ChangePassword(User user, JsonObject body)
    {
        RequireSensitiveCode(user, Text(body, "verify_code"));
        if (Text(body, "new_password") != Text(body, "confirm_password")) throw new GatewayError(HttpStatusCode.BadRequest, "invalid_password");
        user.Password = Text(body, "new_password");
        return Json(new { });
    }

    private HttpResponseMessage DeleteAccount(HttpRequestMessage request)
    {
        var user = Authenticate(request);
        var query = System.Web.HttpUtility.ParseQueryString(request.RequestUri!.Query);
        RequireSensitiveCode(user, query["verify_code"]);
        _usersByPhone.Remove(user.Phone);
        foreach (var token in _accessTokens.Where(pair => pair.Value.User == user).Select(pair => pair.Key).ToList()) _accessTokens.Remove(token);
        EndRefreshTokens(user);
        return Json(new { });
    }

    /// <summary>A saved session of this user can no longer be restored.</summary>
    private void EndRefreshTokens(User user)
    {
        foreach (var (token, owner) in _refreshTokens) if (owner == user) _refreshTokens.Remove(token);
    }

    private User Authenticate(HttpRequestMessage request)
    {
        string? token = request.Headers.Authorization is { Scheme: "Bearer" } header ? header.Parameter : null;
        if (token is null || !_accessTokens.TryGetValue(token, out var entry) || entry.Expires <= DateTimeOffset.UtcNow
            || !_usersByPhone.ContainsKey(entry.User.Phone))
            throw new GatewayError(HttpStatusCode.Unauthorized, "unauthenticated", "access token is missing, wrong or expired");
        return entry.User;
    }

    private HttpResponseMessage Tokens(User user)
    {
        string access = Guid.NewGuid().ToString("N"), refresh = Guid.NewGuid().ToString("N");
        _accessTokens[access] = (user, DateTimeOffset.UtcNow.AddSeconds(AccessTokenLifetimeSeconds));
        _refreshTokens[refresh] = user;
        return Json(new { token_type = "Bearer", access_token = access, refresh_token = refresh, expires_in = AccessTokenLifetimeSeconds, sub = user.Subject });
    }

    private static object Profile(User user) =>
        new { sub = user.Subject, username = user.Username, phone_number = user.Phone, status = "ACTIVE", has_password = true };

    // ---- Membership and payment: unpaid unless the test says otherwise ----

    private HttpResponseMessage Membership(User user, JsonObject body)
    {
        string deviceId = Text(body, "p_device_id"), deviceName = Text(body, "p_device_name");
        var now = DateTimeOffset.UtcNow;
        switch (Text(body, "p_action"))
        {
            case "revoke_device":
                user.Devices.RemoveAll(device => device.Key == Text(body, "p_target_device_key"));
                break;
            case "start_trial" when user.TrialOffered && user.TrialStarted is null && BindDevice(user, deviceId, deviceName):
                user.TrialStarted = now;
                break;
        }
        string state = AccessState(user, deviceId, deviceName);
        bool bound = state != "deviceLimitReached";
        return Json(new
        {
            ok = true,
            status = new
            {
                state,
                serverTimeMs = now.ToUnixTimeMilliseconds(),
                trialStartedAtMs = user.TrialStarted?.ToUnixTimeMilliseconds(),
                trialExpiresAtMs = user.TrialStarted?.AddHours(1).ToUnixTimeMilliseconds(),
                premiumExpiresAtMs = user.PremiumUntil?.ToUnixTimeMilliseconds(),
                currentDeviceKey = bound ? deviceId : null,
                maxDevices = MaxDevices,
                devices = user.Devices.Select(device => new
                {
                    key = device.Key, name = device.Name, platform = "windows",
                    boundAtMs = device.BoundAtMs, lastSeenAtMs = device.BoundAtMs, isCurrent = device.Key == deviceId
                })
            }
        });
    }

    /// <summary>The membership state of this user on the calling device, which is bound if there is room.</summary>
    private static string AccessState(User user, string deviceId, string deviceName)
    {
        var now = DateTimeOffset.UtcNow;
        return !BindDevice(user, deviceId, deviceName) ? "deviceLimitReached"
            : user.PremiumUntil > now ? "premium"
            : user.TrialStarted is { } started ? (started.AddHours(1) > now ? "trialActive" : "trialExpired")
            : user.TrialOffered ? "trialAvailable"
            : "membershipRequired";
    }

    /// <summary>The paid cloud tools refuse, as the real functions do, unless the membership allows use.</summary>
    private static void RequireMembership(User user, JsonObject body)
    {
        if (AccessState(user, Text(body, "deviceID"), Text(body, "deviceName")) is not ("premium" or "trialActive"))
            throw new GatewayError(HttpStatusCode.Forbidden, "membership_required");
    }

    /// <summary>Binds the calling device; false when the account already has three others.</summary>
    private static bool BindDevice(User user, string deviceId, string deviceName)
    {
        if (user.Devices.Any(device => device.Key == deviceId)) return true;
        if (user.Devices.Count >= MaxDevices) return false;
        user.Devices.Add(new Device(deviceId, deviceName, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        return true;
    }

    private HttpResponseMessage Payment(User user, JsonObject body)
    {
        Order order;
        if (Text(body, "action") == "create")
        {
            var plan = MembershipPlan.All.Single(item => item.ServerCode == Text(body, "planCode"));
            string id = "ORD" + Guid.NewGuid().ToString("N")[..20].ToUpperInvariant();
            order = new Order(id, user, plan.ServerCode, plan.TotalPriceYuan * 100) { ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(15) };
            _orders[id] = order;
        }
        else
        {
            // "status" or "close"
            order = _orders.GetValueOrDefault(Text(body, "orderID")) is { } found && found.User == user
                ? found
                : throw new GatewayError(HttpStatusCode.NotFound, "order_not_found", "no such order");
            if (Text(body, "action") == "close" && order.Status == "pending") order.Status = "closed";
        }
        return Json(new
        {
            ok = true,
            order = new
            {
                id = order.Id, planCode = order.PlanCode, amountFen = order.AmountFen,
                codeUrl = "weixin://wxpay/bizpayurl?pr=" + order.Id, status = order.Status,
                expiresAtMs = order.ExpiresAt.ToUnixTimeMilliseconds(), paidAtMs = order.PaidAt?.ToUnixTimeMilliseconds()
            }
        });
    }

    // ---- Media tools and image generation ----

    private HttpResponseMessage MediaTools(User user, JsonObject body)
    {
        RequireMembership(user, body);
        if (Text(body, "action") == "resolveShareLink")
        {
            return _shareLinks.TryGetValue(Text(body, "shareURL"), out var link)
                ? Json(new { ok = true, result = new { mediaURLs = new[] { link.Media.AbsoluteUri }, title = link.Title, coverURL = (string?)null } })
                : Json(new { ok = false, error = "media_resolve_failed", message = "无法解析这个分享链接。" });
        }
        // "createIDPhoto" or "createTransparentIDPhoto"
        var spec = IdPhotoSpec.All.Single(item => item.Id == body["specID"]?.GetValue<int>());
        using var photo = new MagickImage(Convert.FromBase64String(Text(body, "imageBase64")));
        // No matting: the flat backdrop, read from the top-left pixel, is keyed out by colour.
        photo.Resize(new MagickGeometry((uint)spec.PixelWidth, (uint)spec.PixelHeight) { FillArea = true });
        photo.Crop((uint)spec.PixelWidth, (uint)spec.PixelHeight, Gravity.Center);
        photo.ResetPage();
        photo.Alpha(AlphaOption.Set);
        photo.ColorFuzz = new Percentage(12);
        using (var pixels = photo.GetPixels()) photo.Transparent(pixels.GetPixel(0, 0).ToColor()!);
        using var canvas = new MagickImage(
            body["backgroundColor"]?.GetValue<string>() is { } color ? new MagickColor(color) : MagickColors.Transparent,
            (uint)spec.PixelWidth, (uint)spec.PixelHeight);
        canvas.Composite(photo, CompositeOperator.Over);
        canvas.Format = MagickFormat.Png32;
        return Json(new
        {
            ok = true,
            result = new { imageBase64 = Convert.ToBase64String(canvas.ToByteArray()), pixelSize = $"{spec.PixelWidth}×{spec.PixelHeight}", specTitle = spec.Title }
        });
    }

    private HttpResponseMessage GenerateImage(User user, JsonObject body)
    {
        RequireMembership(user, body);
        string prompt = Text(body, "prompt").Trim();
        string[] ratio = Text(body, "canvasRatio").Split(':');
        int w = int.Parse(ratio[0]), h = int.Parse(ratio[1]);
        uint width = (uint)(w >= h ? 1024 : 1024 * w / h), height = (uint)(h >= w ? 1024 : 1024 * h / w);
        MagickImage image;
        if (body["referenceImageDataURI"]?.GetValue<string>() is { } dataUri)
        {
            image = new MagickImage(Convert.FromBase64String(dataUri[(dataUri.IndexOf(',') + 1)..]));
            image.Resize(new MagickGeometry(width, height) { FillArea = true });
            image.Crop(width, height, Gravity.Center);
            image.ResetPage();
        }
        else
        {
            // A plain canvas whose colour follows the prompt and style.
            int hash = StableHash(prompt + Text(body, "style"));
            image = new MagickImage(new MagickColor((byte)hash, (byte)(hash >> 8), (byte)(hash >> 16)), width, height);
        }
        using (image)
        {
            image.Format = MagickFormat.Png;
            string url = $"https://obnora-generation.oss-cn-hangzhou.aliyuncs.com/{Guid.NewGuid():N}.png";
            _generatedImages[url] = image.ToByteArray();
            return Json(new
            {
                ok = true,
                generation = new { imageURL = url, expiresAtMs = DateTimeOffset.UtcNow.AddHours(24).ToUnixTimeMilliseconds(), size = $"{width}*{height}" }
            });
        }
    }

    private static int StableHash(string text) => text.Aggregate(17, (hash, character) => unchecked(hash * 31 + character));

    private static string Text(JsonObject body, string name) => body[name]?.GetValue<string>() ?? string.Empty;

    private static HttpResponseMessage Json(object value, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json") };

    private static HttpResponseMessage Error(HttpStatusCode status, string code, string? message) =>
        Json(new { error = code, message }, status);

    /// <summary>An error answer; without a detail the client shows its own text for the code or status.</summary>
    private sealed class GatewayError(HttpStatusCode status, string code, string? detail = null) : Exception(detail ?? code)
    {
        public HttpStatusCode Status { get; } = status;
        public string Code { get; } = code;
        public string? Detail { get; } = detail;
    }

    private sealed class User(string subject, string phone, string username, string password)
    {
        public string Subject { get; } = subject;
        public string Phone { get; } = phone;
        public string Username { get; } = username;
        public string Password { get; set; } = password;
        public string? SensitiveCode { get; set; }
        public bool TrialOffered { get; set; }
        public DateTimeOffset? TrialStarted { get; set; }
        public DateTimeOffset? PremiumUntil { get; set; }
        public List<Device> Devices { get; } = [];
    }

    private sealed record Device(string Key, string Name, long BoundAtMs);

    private sealed class Order(string id, User user, string planCode, int amountFen)
    {
        public string Id { get; } = id;
        public User User { get; } = user;
        public string PlanCode { get; } = planCode;
        public int AmountFen { get; } = amountFen;
        public string Status { get; set; } = "pending";
        public DateTimeOffset ExpiresAt { get; set; }
        public DateTimeOffset? PaidAt { get; set; }
    }
}
