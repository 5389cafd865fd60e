/*
 * Immutable records that describe the CloudBase gateway address, a verification challenge, issued
 * tokens, a user profile, and the access token plus device identity used to authorize calls.
 */
using System;
using System.Text.Json.Serialization;

namespace ObnoRa.Core.Models
{
  /// <summary>
  /// Routing settings for the CloudBase gateway.
  /// </summary>
  /// <param name="EnvironmentId">CloudBase environment ID.</param>
  public sealed record CloudBaseAuthConfiguration(string EnvironmentId)
  {
    public Uri BaseUri => new("https://" + EnvironmentId + ".api.tcloudbasegateway.com", UriKind.Absolute);

    public static CloudBaseAuthConfiguration Production { get; } =
        new(EnvironmentId: "your-cloudbase-env-id");
  }

  /// <summary>
  /// Challenge result returned by CloudBase.
  /// </summary>
  public sealed record VerificationChallenge(string Id, int ExpiresIn, bool? IsExistingUser);

  public sealed record AuthTokens(
      string TokenType,
      string AccessToken,
      string RefreshToken,
      int ExpiresIn,
      string Subject,
      DateTimeOffset IssuedAt)
  {
    /// <summary>
    /// Derived rather than stored, so an IssuedAt with ExpiresIn 3600 yields a moment exactly one
    /// hour later.
    /// </summary>
    public DateTimeOffset Expiration => IssuedAt.AddSeconds(ExpiresIn);
  }

  public sealed record UserProfile(
      string Subject,
      string? Username,
      string? PhoneNumber,
      string? Status,
      bool? HasPassword);

  public sealed record AuthContext(
      string AccessToken,
      string Subject,
      string DeviceId,
      string DeviceName);
}
