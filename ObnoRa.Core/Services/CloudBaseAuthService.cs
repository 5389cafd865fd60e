/*
 * Manages a phone-based account session against a remote account HTTP API. Input is normalized and
 * validated locally, sent as JSON through SendAsync, and the responses are decoded into private
 * records. Registration, the sign-in paths, refresh and reset all end in PersistAsync, which
 * writes the tokens to the token store and then holds them in _tokens. The other calls that need a
 * session read the tokens back through RequireTokens, so a session must be established or restored
 * first. Non-success responses become CloudServiceException with a server-supplied or HTTP-derived
 * code, and RestoreSessionAsync inspects that code to decide whether the saved tokens are dropped.
 */
using System.Net.Http;
using System.Text.Json.Serialization;
using ObnoRa.Core.Models;

namespace ObnoRa.Core.Services;
/// <summary>
/// Implements CloudBase's public account API.
/// The ObnoRa client intentionally exposes only the supported phone SMS and
/// username/password flows; unsupported CloudBase account modes are deliberately absent.
/// </summary>
public sealed class CloudBaseAuthService : IAuthContextProvider
{
    /// <summary>
    /// Cap on how much of a response body is read, 1024 * 1024 = 1,048,576 bytes, passed to
    /// CloudHttp.ReadBodyAsync for every request.
    /// </summary>
    private const int MaximumResponseBytes = 1024 * 1024;
    private readonly CloudBaseAuthConfiguration _configuration;
    private readonly HttpClient _httpClient;
    private readonly ITokenStore _tokenStore;
    private readonly IDeviceIdentityProvider _deviceIdentity;
    /// <summary>
    /// One-slot semaphore that lets only one refresh run at a time, so two refreshes never use the
    /// same refresh token concurrently.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// In-memory session; null means signed out, and RequireTokens throws "not_signed_in" while it
    /// is null.
    /// </summary>
    private AuthTokens? _tokens;

    public CloudBaseAuthService(
        ITokenStore tokenStore,
        IDeviceIdentityProvider deviceIdentity,
        HttpClient? httpClient = null,
        CloudBaseAuthConfiguration? configuration = null)
    {
        _tokenStore = tokenStore ?? throw new ArgumentNullException(nameof(tokenStore));
        _deviceIdentity = deviceIdentity ?? throw new ArgumentNullException(nameof(deviceIdentity));
        // Without an injected client, a new one is created with a 30-second timeout, and that
        // timeout bounds every request this class sends.
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _configuration = configuration ?? CloudBaseAuthConfiguration.Production;
    }

    public static string NormalizeMainlandPhone(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var raw = value.Trim();
        // Rejects any other country prefix before the digits are extracted. For example, "+1 555…"
        // or "0044…" fail here, while "+86…" and "0086…" continue.
        if (raw.StartsWith('+') && !raw.StartsWith("+86", StringComparison.Ordinal) ||
            raw.StartsWith("00", StringComparison.Ordinal) && !raw.StartsWith("0086", StringComparison.Ordinal))
        {
            throw new CloudServiceException("invalid_phone_number", "请输入有效的中国大陆 11 位手机号码。");
        }

        // All non-digit characters are dropped, so spaces and dashes are accepted. For example,
        // "+86 139-1234-5678" becomes "8613912345678".
        var digits = new string(value.Where(char.IsAsciiDigit).ToArray());
        // The prefix is stripped only when the remaining length is exactly 11. For example,
        // "8613912345678" has 13 digits and becomes "13912345678", and a 15-digit "0086…" loses
        // four digits.
        if (digits.StartsWith("0086", StringComparison.Ordinal) && digits.Length == 15)
        {
            digits = digits[4..];
        }
        else if (digits.StartsWith("86", StringComparison.Ordinal) && digits.Length == 13)
        {
            digits = digits[2..];
        }
        // The final number must have 11 digits, start with 1, and have 3 through 9 as its second
        // digit. The result is always "+86 " followed by those 11 digits.
        if (digits.Length != 11 || digits[0] != '1' || !"3456789".Contains(digits[1], StringComparison.Ordinal))
        {
            throw new CloudServiceException("invalid_phone_number", "请输入有效的中国大陆 11 位手机号码。");
        }
        return "+86 " + digits;
    }

    public static string UsernameForPhone(string normalizedPhone)
    {
        // Stable phone-only runtime identifier. The saved phone number, not this
        // synthetic username, is the login account identifier shown to users.
        const string prefix = "p_";
        // Takes the last 11 digits, so "+86 13912345678" yields "p_13912345678". The input must
        // contain at least 11 digits, or the range slice throws.
        var digits = new string(normalizedPhone.Where(char.IsAsciiDigit).ToArray());
        return prefix + digits[^11..];
    }

    public static void ValidatePassword(string password)
    {
        ArgumentNullException.ThrowIfNull(password);
        // Requires at least 8 characters, all printable ASCII from '!' to '~' (so no spaces or
        // non-ASCII), at least one ASCII letter and at least one ASCII digit. For example,
        // "abc12345" passes and "abc 12345" fails.
        if (password.Length < 8 ||
            !password.All(character => character >= '!' && character <= '~') ||
            !password.Any(character => char.IsAsciiLetter(character)) ||
            !password.Any(character => char.IsAsciiDigit(character)))
        {
            throw new CloudServiceException("invalid_password", "密码必须至少 8 位，至少包含一个英文字母和一个数字；可以使用符号。");
        }
    }

    public static string CloudBasePassword(string password)
    {
        ValidatePassword(password);
        // Validates the password, then wraps it in a fixed prefix and suffix. Every call that
        // sends a password to the server goes through here, so they all wrap it the same way.
        return $"Sm!{password}9#";
    }

    public async Task<VerificationChallenge> SendVerificationCodeAsync(
        string phone,
        VerificationTarget target,
        CancellationToken cancellationToken = default)
    {
        var response = Deserialize<VerificationDto>(await SendAsync(
            HttpMethod.Post,
            "/auth/v1/verification",
            new Dictionary<string, object?>
            {
                ["phone_number"] = NormalizeMainlandPhone(phone),
                ["target"] = target == VerificationTarget.ExistingUser ? "USER" : "ANY",
            },
            cancellationToken: cancellationToken).ConfigureAwait(false));
        return new VerificationChallenge(response.Id, response.ExpiresIn, response.IsUser);
    }

    public async Task<string> VerifyCodeAsync(string challengeId, string code, CancellationToken cancellationToken = default)
    {
        var trimmedCode = code.Trim();
        // Checks the code locally after trimming and throws before any request unless exactly six
        // ASCII digits remain.
        if (trimmedCode.Length != 6 || !trimmedCode.All(char.IsAsciiDigit))
        {
            throw new CloudServiceException("invalid_verification_code", "请输入短信中的 6 位验证码。");
        }
        var response = Deserialize<VerificationTokenDto>(await SendAsync(
            HttpMethod.Post,
            "/auth/v1/verification/verify",
            new Dictionary<string, object?>
            {
                ["verification_id"] = challengeId,
                ["verification_code"] = trimmedCode,
            },
            cancellationToken: cancellationToken).ConfigureAwait(false));
        // The returned token is the value that RegisterAsync, SignInWithVerificationTokenAsync and
        // ResetPasswordAsync take as verificationToken.
        return response.Token;
    }

    public async Task<UserProfile> RegisterAsync(
        string phone,
        string verificationToken,
        string password,
        CancellationToken cancellationToken = default)
    {
        var normalizedPhone = NormalizeMainlandPhone(phone);
        var data = await SendAsync(
            HttpMethod.Post,
            "/auth/v1/signup",
            new Dictionary<string, object?>
            {
                ["phone_number"] = normalizedPhone,
                ["verification_token"] = verificationToken,
                ["username"] = UsernameForPhone(normalizedPhone),
                ["password"] = CloudBasePassword(password),
            },
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // Tokens are decoded and persisted before the profile is fetched, because CurrentUserAsync
        // needs them through RequireTokens.
        await PersistAsync(DecodeTokens(data), cancellationToken).ConfigureAwait(false);
        return await CurrentUserAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<UserProfile> SignInAsync(string phone, string password, CancellationToken cancellationToken = default)
    {
        var normalizedPhone = NormalizeMainlandPhone(phone);
        var data = await SendAsync(
            HttpMethod.Post,
            "/auth/v1/signin",
            new Dictionary<string, object?>
            {
                ["username"] = UsernameForPhone(normalizedPhone),
                ["password"] = CloudBasePassword(password),
            },
            cancellationToken: cancellationToken).ConfigureAwait(false);
        await PersistAsync(DecodeTokens(data), cancellationToken).ConfigureAwait(false);
        return await CurrentUserAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<UserProfile> SignInWithVerificationTokenAsync(
        string verificationToken,
        CancellationToken cancellationToken = default)
    {
        var data = await SendAsync(
            HttpMethod.Post,
            "/auth/v1/signin",
            new Dictionary<string, object?> { ["verification_token"] = verificationToken },
            cancellationToken: cancellationToken).ConfigureAwait(false);
        await PersistAsync(DecodeTokens(data), cancellationToken).ConfigureAwait(false);
        return await CurrentUserAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<UserProfile> ResetPasswordAsync(
        string phone,
        string verificationToken,
        string newPassword,
        CancellationToken cancellationToken = default)
    {
        var normalizedPhone = NormalizeMainlandPhone(phone);
        await SendAsync(
            HttpMethod.Post,
            "/auth/v1/reset",
            new Dictionary<string, object?>
            {
                ["phone_number"] = normalizedPhone,
                ["new_password"] = CloudBasePassword(newPassword),
                ["verification_token"] = verificationToken,
            },
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // After the reset succeeds, signs in with the same phone and the new password, so the
        // caller ends with a persisted session and a profile.
        return await SignInAsync(phone, newPassword, cancellationToken).ConfigureAwait(false);
    }

    public async Task<UserProfile?> RestoreSessionAsync(CancellationToken cancellationToken = default)
    {
        // Replaces any in-memory session with whatever the store holds, and returns null at once
        // when nothing was saved.
        _tokens = await _tokenStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        if (_tokens is null)
        {
            return null;
        }
        try
        {
            // A failed profile fetch, whether from an expired access token or a network error, is
            // retried once after a refresh.
            return await CurrentUserAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception caught) when (caught is HttpRequestException or CloudServiceException)
        {
            try
            {
                await RefreshSessionAsync(cancellationToken).ConfigureAwait(false);
                return await CurrentUserAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception refreshFailure) when (refreshFailure is HttpRequestException or CloudServiceException)
            {
                // If the server refuses the refresh too, the saved session is discarded so the next
                // start begins signed out. When it cannot be reached or fails (HTTP 5xx), the saved
                // session is kept for the next start.
                _tokens = null;
                // Only a server refusal with a code not starting with "http_5" removes the stored
                // tokens. An HttpRequestException or a code such as "http_503" keeps them on disk.
                if (refreshFailure is CloudServiceException { Code: var code } && !code.StartsWith("http_5", StringComparison.Ordinal))
                {
                    await _tokenStore.RemoveAsync(cancellationToken).ConfigureAwait(false);
                }
                return null;
            }
        }
    }

    public async Task<UserProfile> CurrentUserAsync(CancellationToken cancellationToken = default)
    {
        // Throws "not_signed_in" before any request when no session is held.
        var tokens = RequireTokens();
        var user = Deserialize<UserDto>(await SendAsync(HttpMethod.Get, "/auth/v1/user/me", accessToken: tokens.AccessToken, cancellationToken: cancellationToken).ConfigureAwait(false));
        return new UserProfile(user.Subject, user.Username, user.PhoneNumber, user.Status, user.HasPassword);
    }

    public async Task RefreshSessionAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Tokens are read inside the gate, so a caller that waited behind another refresh uses
            // the refresh token that the earlier refresh persisted.
            var tokens = RequireTokens();
            var data = await SendAsync(
                HttpMethod.Post,
                "/auth/v1/token",
                new Dictionary<string, object?>
                {
                    ["client_id"] = _configuration.EnvironmentId,
                    ["grant_type"] = "refresh_token",
                    ["refresh_token"] = tokens.RefreshToken,
                },
                cancellationToken: cancellationToken).ConfigureAwait(false);
            // The persisted tokens replace the old pair only after a successful response; a
            // failure leaves _tokens unchanged.
            await PersistAsync(DecodeTokens(data), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally, so a failed or cancelled refresh never leaves the gate held.
            _gate.Release();
        }
    }

    public async Task<AuthContext> GetAuthenticatedContextAsync(CancellationToken cancellationToken = default)
    {
        var tokens = RequireTokens();
        // Refreshes when less than one minute of validity remains, which includes tokens that have
        // already expired, and then rereads the refreshed tokens.
        if (tokens.Expiration - DateTimeOffset.UtcNow < TimeSpan.FromMinutes(1))
        {
            await RefreshSessionAsync(cancellationToken).ConfigureAwait(false);
            tokens = RequireTokens();
        }
        // Device identity comes from the injected provider, not from the tokens.
        return new AuthContext(tokens.AccessToken, tokens.Subject, _deviceIdentity.DeviceId, _deviceIdentity.DeviceName);
    }

    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        // The current tokens are captured before anything is cleared. Without a session, no
        // request is sent and only local state is removed.
        var tokens = _tokens;
        try
        {
            if (tokens is not null)
            {
                // OperationCanceledException is not caught here, but the finally block still
                // clears the local state.
                await SendAsync(HttpMethod.Post, "/auth/v1/user/signout", new { }, tokens.AccessToken, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception caught) when (caught is HttpRequestException or CloudServiceException)
        {
            // Always clear local state even if network logout fails.
        }
        finally
        {
            _tokens = null;
            await _tokenStore.RemoveAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task SendSensitiveOperationCodeAsync(CancellationToken cancellationToken = default)
    {
        // Asks the server to send a phone code for a sensitive operation on the signed-in account;
        // nothing is returned to the caller.
        await SendAsync(
            HttpMethod.Post,
            "/auth/v1/user/reauthenticate",
            new Dictionary<string, object?> { ["verify_opt"] = "phone_code" },
            RequireTokens().AccessToken,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task ChangePasswordAsync(string newPassword, string verificationCode, CancellationToken cancellationToken = default)
    {
        // The same wrapped value is sent as both the new and the confirmation password, so the two
        // always match.
        var cloudPassword = CloudBasePassword(newPassword);
        await SendAsync(
            HttpMethod.Patch,
            "/auth/v1/user/password",
            new Dictionary<string, object?>
            {
                ["new_password"] = cloudPassword,
                ["confirm_password"] = cloudPassword,
                ["verify_code"] = verificationCode,
            },
            RequireTokens().AccessToken,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAccountAsync(string verificationCode, CancellationToken cancellationToken = default)
    {
        // The verification code is escaped because it travels in the query string.
        var path = $"/auth/v1/user/me?verify_code={Uri.EscapeDataString(verificationCode)}";
        await SendAsync(HttpMethod.Delete, path, accessToken: RequireTokens().AccessToken, cancellationToken: cancellationToken).ConfigureAwait(false);
        // Local state is cleared only after the delete request succeeds; if the request throws,
        // the session stays in place.
        _tokens = null;
        await _tokenStore.RemoveAsync(cancellationToken).ConfigureAwait(false);
    }

    private AuthTokens RequireTokens() =>
        _tokens ?? throw new CloudServiceException("not_signed_in", "当前未登录。");

    private async Task PersistAsync(AuthTokens tokens, CancellationToken cancellationToken)
    {
        // Saves to the store before updating memory, so if saving fails the in-memory session
        // still holds the previous tokens.
        await _tokenStore.SaveAsync(tokens, cancellationToken).ConfigureAwait(false);
        _tokens = tokens;
    }

    private AuthTokens DecodeTokens(byte[] data)
    {
        var token = Deserialize<TokenDto>(data);
        return new AuthTokens(
            token.TokenType,
            token.AccessToken,
            token.RefreshToken,
            token.ExpiresIn,
            token.Subject,
            DateTimeOffset.UtcNow);
    }

    private async Task<byte[]> SendAsync(
        HttpMethod method,
        string path,
        object? body = null,
        string? accessToken = null,
        CancellationToken cancellationToken = default)
    {
        using var request = CloudHttp.JsonRequest(method, CloudHttp.Endpoint(_configuration, path), body, accessToken, _deviceIdentity.DeviceId);
        // ResponseHeadersRead returns once the headers arrive, and the body is then read up to
        // MaximumResponseBytes.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        var data = await CloudHttp.ReadBodyAsync(response, MaximumResponseBytes, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The body is read before the status is checked, so error responses can still supply a
            // server error code and message.
            throw MapAuthError(data, (int)response.StatusCode);
        }
        return data;
    }

    private static CloudServiceException MapAuthError(byte[] data, int statusCode)
    {
        var root = CloudHttp.DecodeEnvelope(data, "服务器返回了无法识别的响应。");
        // Falls back to "http_" plus the status. For example, a 503 with no code in the body
        // becomes "http_503", which RestoreSessionAsync treats as a server failure.
        var code = CloudHttp.ErrorCode(root, $"http_{statusCode}");
        var message = code switch
        {
            "captcha_required" => "发送过于频繁，CloudBase 要求完成额外人机验证。请稍后再试。",
            "rate_limit_exceeded" or "resource_exhausted" => "验证码发送过于频繁，请至少等待 60 秒后再试。",
            "user_not_found" => "该手机号尚未注册。",
            "user_already_exists" or "phone_number_already_exists" or "username_already_exists" => "该手机号已注册，请直接登录。",
            "invalid_verification_code" or "verification_expired" => "验证码无效或已过期，请重新发送。",
            "invalid_password" or "weak_password" => "密码格式不符合要求。",
            _ => CloudHttp.ErrorMessage(root) ?? $"账户服务连接失败（HTTP {statusCode}）。",
        };
        return new CloudServiceException(code, message);
    }

    private static T Deserialize<T>(byte[] data)
    {
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<T>(data, CloudHttp.CamelCaseJson)
                ?? throw new System.Text.Json.JsonException();
        }
        catch (System.Text.Json.JsonException exception)
        {
            throw new CloudServiceException("invalid_response", "服务器返回了无法识别的响应。", exception);
        }
    }

    /// <summary>
    /// Each record maps the server's snake_case fields to properties through JsonPropertyName.
    /// </summary>
    private sealed record VerificationDto(
        [property: JsonPropertyName("verification_id")] string Id,
        [property: JsonPropertyName("expires_in")] int ExpiresIn,
        [property: JsonPropertyName("is_user")] bool? IsUser);

    private sealed record VerificationTokenDto([property: JsonPropertyName("verification_token")] string Token);

    private sealed record TokenDto(
        [property: JsonPropertyName("token_type")] string TokenType,
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("refresh_token")] string RefreshToken,
        [property: JsonPropertyName("expires_in")] int ExpiresIn,
        [property: JsonPropertyName("sub")] string Subject);

    /// <summary>
    /// Username and Status carry no explicit names, so they are bound through the
    /// CloudHttp.CamelCaseJson options.
    /// </summary>
    private sealed record UserDto(
        [property: JsonPropertyName("sub")] string Subject,
        string? Username,
        [property: JsonPropertyName("phone_number")] string? PhoneNumber,
        string? Status,
        [property: JsonPropertyName("has_password")] bool? HasPassword);
}
